/*
 * Abstract contract for persisting named int, float, bool and string values, with one Save
 * overload per type; subclasses choose the storage.
 */
namespace Central.Mobile.Main.Utilities.AppLifecycle {
    public abstract class SuspendStorage {
        public abstract void Save(string name, int value);
        public abstract void Save(string name, float value);
        public abstract void Save(string name, bool value);
        public abstract void Save(string name, string value);
    }
}
