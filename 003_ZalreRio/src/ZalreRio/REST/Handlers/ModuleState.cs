/*
 * Plain mutable holder for three strings (Name, Status, Detail), unvalidated and possibly null.
 */
namespace ZalreRio.REST.Handlers {
    public sealed class ModuleState {
        public string Name { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
    }
}
