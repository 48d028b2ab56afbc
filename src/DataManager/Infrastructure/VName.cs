namespace Alsaren.DataManager.Infrastructure {
    /// <summary>
    /// Readable names of setting ids for log lines.
    /// </summary>
    public static class VName {
        public static string ToDesc(RecordParams parameter) {
            return parameter.ToString();
        }
    }
}
