/*
 * Declares an empty class in the interop namespace with no members.
 */
namespace SOLRIZO.FFTInterop
{
    public class InteropStub
    {

    }
}
