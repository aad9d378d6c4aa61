-- PostgreSQL composite types of the table-valued parameters (`ConfigureTvp<…>()`, `ctx.AsQueryable(keys)`).
-- Each key shape KeyRecord<T1…> is sent as an array of the composite type "<shape>_at" with the fields "Item1"…;
-- ConfigureTvp keeps them out of migrations, so a database gets them from this script once.
-- Shapes: single keys of the entity key types, two-column keys, and the key with a full-text score.
DO $$
DECLARE
    shape text[];
BEGIN
    FOREACH shape SLICE 1 IN ARRAY ARRAY[
        ['long_at',        '"Item1" bigint'],
        ['int_at',         '"Item1" integer'],
        ['string_at',      '"Item1" text'],
        ['guid_at',        '"Item1" uuid'],
        ['dt_at',          '"Item1" timestamp with time zone'],
        ['long_long_at',   '"Item1" bigint, "Item2" bigint'],
        ['long_double_at', '"Item1" bigint, "Item2" double precision'],
        ['guid_double_at', '"Item1" uuid, "Item2" double precision'],
        ['string_double_at', '"Item1" text, "Item2" double precision']]
    LOOP
        IF NOT EXISTS (SELECT 1 FROM pg_type WHERE typname = shape[1]) THEN
            EXECUTE format('CREATE TYPE %I AS (%s)', shape[1], shape[2]);
        END IF;
    END LOOP;
END $$;
