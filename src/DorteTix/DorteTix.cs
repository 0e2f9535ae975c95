/*
 * Declares an empty class, giving the DorteTix namespace a type to reference.
 */
namespace DorteTix
{
    public class LibraryMarker
    {
    }
}
