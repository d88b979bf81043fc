[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZalreRio.Tests")]
