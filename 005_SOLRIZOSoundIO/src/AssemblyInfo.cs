using System.Runtime.CompilerServices;

// The tests feed capture bytes to Zz_DataAvailable the way the recorders set it up.
[assembly: InternalsVisibleTo("SOLRIZO.Tests")]
