// The tests reach the add-in's internal services (update check, licence, continuity) directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AdvancedSurfaceTools.Tests")]
