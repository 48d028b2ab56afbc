namespace Alsaren.ScanHq.Common {
    using System.Collections.Generic;

    /// <summary>
    /// The list the library's vectors are built on.
    /// </summary>
    public class NotifyList<T> : List<T> {
    }
}
