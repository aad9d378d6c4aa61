using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

public static class TvpOperationsModelBuilderExtensions
{
    public static ModelBuilder ConfigureTvp<T1>(this ModelBuilder modelBuilder)
    {
        var type = typeof(KeyRecord<T1>);
        // Configure TVP type
        modelBuilder.Entity<KeyRecord<T1>>()
            .ToTable(type.GetTvpName(),tableBuilder =>
            {
                // acceptable defining it as either a table or
                // defining it as a model in total
                tableBuilder.ExcludeFromMigrations();
            });
        // make sure it has a primary key
        if (modelBuilder.Entity<KeyRecord<T1>>().Metadata.FindPrimaryKey() is null)
        {
            modelBuilder.Entity<KeyRecord<T1>>().HasKey(k=>k.Item1);
        }
        return modelBuilder;
    }
    
    public static ModelBuilder ConfigureTvp<T1,T2>(this ModelBuilder modelBuilder)
    {
        var type = typeof(KeyRecord<T1,T2>);
        // Configure TVP type
        modelBuilder.Entity<KeyRecord<T1,T2>>()
            .ToTable(type.GetTvpName(),tableBuilder =>
            {
                // acceptable defining it as either a table or
                // defining it as a model in total
                tableBuilder.ExcludeFromMigrations();
            });
        // make sure it has a primary key
        if (modelBuilder.Entity<KeyRecord<T1,T2>>().Metadata.FindPrimaryKey() is null)
        {
            modelBuilder.Entity<KeyRecord<T1,T2>>().HasKey(k=>new {k.Item1,k.Item2});
        }
        return modelBuilder;
    }
    
    public static ModelBuilder ConfigureTvp<T1,T2,T3>(this ModelBuilder modelBuilder)
    {
        var type = typeof(KeyRecord<T1,T2,T3>);
        // Configure TVP type
        modelBuilder.Entity<KeyRecord<T1,T2,T3>>()
            .ToTable(type.GetTvpName(),tableBuilder =>
            {
                // acceptable defining it as either a table or
                // defining it as a model in total
                tableBuilder.ExcludeFromMigrations();
            });
        // make sure it has a primary key
        if (modelBuilder.Entity<KeyRecord<T1,T2,T3>>().Metadata.FindPrimaryKey() is null)
        {
            modelBuilder.Entity<KeyRecord<T1,T2,T3>>().HasKey(k=>new {k.Item1,k.Item2,k.Item3});
        }
        return modelBuilder;
    }
    
    public static ModelBuilder ConfigureTvp<T1,T2,T3,T4>(this ModelBuilder modelBuilder)
    {
        var type = typeof(KeyRecord<T1,T2,T3,T4>);
        // Configure TVP type
        modelBuilder.Entity<KeyRecord<T1,T2,T3,T4>>()
            .ToTable(type.GetTvpName(),tableBuilder =>
            {
                // acceptable defining it as either a table or
                // defining it as a model in total
                tableBuilder.ExcludeFromMigrations();
            });
        // make sure it has a primary key
        if (modelBuilder.Entity<KeyRecord<T1,T2,T3,T4>>().Metadata.FindPrimaryKey() is null)
        {
            modelBuilder.Entity<KeyRecord<T1,T2,T3,T4>>().HasKey(k=>new {k.Item1,k.Item2,k.Item3,k.Item4});
        }
        return modelBuilder;
    }
    
    public static ModelBuilder ConfigureTvp<T1,T2,T3,T4,T5>(this ModelBuilder modelBuilder)
    {
        var type = typeof(KeyRecord<T1,T2,T3,T4,T5>);
        // Configure TVP type
        modelBuilder.Entity<KeyRecord<T1,T2,T3,T4,T5>>()
            .ToTable(type.GetTvpName(),tableBuilder =>
            {
                // acceptable defining it as either a table or
                // defining it as a model in total
                tableBuilder.ExcludeFromMigrations();
            });
        // make sure it has a primary key
        if (modelBuilder.Entity<KeyRecord<T1,T2,T3,T4,T5>>().Metadata.FindPrimaryKey() is null)
        {
            modelBuilder.Entity<KeyRecord<T1,T2,T3,T4,T5>>().HasKey(k=>new {k.Item1,k.Item2,k.Item3,k.Item4,k.Item5});
        }
        return modelBuilder;
    }
}
