// The stand-ins' own helpers are internal; the start (example) and the tests reach them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Example")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BradeVan.Tests")]
