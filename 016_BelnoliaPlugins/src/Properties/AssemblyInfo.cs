using System.Runtime.CompilerServices;

// The settings models and the service client are internal; the tests reach them.
[assembly: InternalsVisibleTo("BackEnd.Tests")]
