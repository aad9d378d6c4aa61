using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;

/// <summary>
/// The base of the providers' scaffolding model factories: EF Core's relational factory, open to their overrides.
/// </summary>
public class RelationalScaffoldingModelFactoryEx(
    IOperationReporter reporter,
    ICandidateNamingService candidateNamingService,
    IPluralizer pluralizer,
    ICSharpUtilities cSharpUtilities,
    IScaffoldingTypeMapper scaffoldingTypeMapper,
    IModelRuntimeInitializer modelRuntimeInitializer)
    : RelationalScaffoldingModelFactory(reporter, candidateNamingService, pluralizer, cSharpUtilities, scaffoldingTypeMapper,
        modelRuntimeInitializer);
