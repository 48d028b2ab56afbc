/*
 * Generic interface giving read-write access to values of type T by an integer index.
 */
using System.Reflection;
namespace Alsaren.ProcessUnits.DisplayLib
{
    [Obfuscation(Exclude = true)]
    public interface IValueAccessor<T>
    {
        T this[int index]
        {
            get;
            set;
        }
    }
}
