/*
 * Empty sample class that no other sample script refers to.
 */
namespace Sample
{
    public class Unused
    {
    }
}
