namespace Central.Mobile.Main.Utilities.AppLifecycle {
    /// <summary>
    /// Represents a method to load data from the storage and into the singletons
    /// </summary>
    public interface IDataLoader {
        /// <summary>
        /// Acquires an int from storage and populates a singleton
        /// </summary>
        /// <param name="default">The default value if the value does not exist</param>
        /// <param name="name">The name of the value to look up</param>
        int GetInt(int @default, string name);

        /// <summary>
        /// Acquires an float from storage and populates a singleton
        /// </summary>
        /// <param name="default">The default value if the value does not exist</param>
        /// <param name="name">The name of the value to look up</param>
        float GetFloat(float @default, string name);

        /// <summary>
        /// Acquires an bool from storage and populates a singleton
        /// </summary>
        /// <param name="default">The default value if the value does not exist</param>
        /// <param name="name">The name of the value to look up</param>
        bool GetBool(bool @default, string name);

        /// <summary>
        /// Acquires an string from storage and populates a singleton
        /// </summary>
        /// <param name="default">The default value if the value does not exist</param>
        /// <param name="name">The name of the value to look up</param>
        string GetString(string @default, string name);

        /// <summary>
        /// Saves a string singleton to storage
        /// </summary>
        /// <param name="name">The name of hte value to write back to</param>
        /// <param name="value">The value to be written</param>
        void SaveString(string name, string value);

        /// <summary>
        /// Saves a boolean singleton to storage
        /// </summary>
        /// <param name="name">The name of hte value to write back to</param>
        /// <param name="value">The value to be written</param>
        void SaveBool(string name, bool value);

        /// <summary>
        /// Saves an int singleton to storage
        /// </summary>
        /// <param name="name">The name of hte value to write back to</param>
        /// <param name="value">The value to be written</param>
        void SaveInt(string name, int value);
    }
}
