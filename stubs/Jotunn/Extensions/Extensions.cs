// Stand-in for Jotunn's Jotunn.Extensions namespace. The plug-in imports the namespace but calls none of its
// extension methods, so this empty class only makes the namespace exist.
namespace Jotunn.Extensions
{
    public static class ExtensionsPlaceholder
    {
    }
}
