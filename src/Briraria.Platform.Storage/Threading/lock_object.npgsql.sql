-- The procedure that DbLock.GetAsync calls (Npgsql sends CALL lock_object(id => …, lockmode => …)).
-- It takes a transaction-level advisory lock on the resource name, exclusive unless the mode is 'Shared';
-- the lock is released when the caller's transaction ends.
CREATE OR REPLACE PROCEDURE lock_object(id text, lockmode text)
LANGUAGE plpgsql
AS $$
BEGIN
    IF lockmode = 'Shared' THEN
        PERFORM pg_advisory_xact_lock_shared(hashtext(id));
    ELSE
        PERFORM pg_advisory_xact_lock(hashtext(id));
    END IF;
END
$$;
