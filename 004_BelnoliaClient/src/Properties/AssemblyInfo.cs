using System.Runtime.CompilerServices;

// The tests build replies and chat lines the way the link does, through the internal constructors and setters.
[assembly: InternalsVisibleTo("BackEnd.Tests")]
