/*
 * Stores simple app state as key/value rows in SQLite, with one table per value type and the key
 * as primary key. The constructor creates every table through ReloadDB. Each getter returns the
 * stored value for a key or, if none is found, inserts and returns the caller's default, so the
 * first read of a key fixes its value until a Save call replaces it. GetInt and GetString first
 * look in separate server tables, which this class reads but never writes. Every method opens and
 * disposes its own connection.
 */
using System;
using Central.Mobile.Main.Database;
using SQLite;

namespace Central.Mobile.Main.Utilities.AppLifecycle {
    public class DataLoaderSimple : IDataLoader {

        /// <summary>
        /// Creates all six state tables up front on a short-lived connection.
        /// </summary>
        public DataLoaderSimple()
        {

            using (var db = Services.Database.GetConnection())
            {
                ReloadDB(db);
            }
        }

        /// <summary>
        /// Lookup order is the int server table, then the local int table, then the default. For
        /// example, GetInt(5, "x") with no rows anywhere inserts x = 5 locally and returns 5; after
        /// SaveInt("x", 7) it returns 7, unless the server table has an "x" row, which takes
        /// precedence.
        /// </summary>
        public int GetInt(int @default, string name) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateIntServer>();
                {
                    // Any exception from the server lookup, for example when no row has the key,
                    // counts as absent, and the local table is tried next.
                    try {
                        var state = db.Get<AppStateIntServer>(name);
                        if (state != null) {
                            return state.Value;
                        }
                    }
                    catch (Exception) {
                        //do nothing, let execution continue
                    }
                }
                
                db.CreateTable<AppStateInt>();
                AppStateInt newState;
                {
                    // A missing row and a failed lookup both build the same default row, which is
                    // inserted below; the insert itself is outside the try, so an error there
                    // reaches the caller.
                    try {
                        var state = db.Get<AppStateInt>(name);
                        if (state != null) {
                            return state.Value;
                        }
                        newState = new AppStateInt
                        {
                            Key = name,
                            Value = @default
                        };
                    }
                    catch (Exception) {
                        newState = new AppStateInt
                        {
                            Key = name,
                            Value = @default
                        };
                    }
                }
                db.Insert(newState);
            }

            return @default;
        }

        /// <summary>
        /// Same as the local part of GetInt but with no server table: the stored value, or the
        /// default after it is inserted.
        /// </summary>
        public float GetFloat(float @default, string name) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateFloat>();
                AppStateFloat newState;
                {
                    try {
                        var state = db.Get<AppStateFloat>(name);
                        if (state != null) {
                            return state.Value;
                        }
                        newState = new AppStateFloat
                        {
                            Key = name,
                            Value = @default
                        };
                    }
                    catch (Exception) {
                        newState = new AppStateFloat
                        {
                            Key = name,
                            Value = @default
                        };
                    }
                }
                db.Insert(newState);
            }

            return @default;
        }

        /// <summary>
        /// Same pattern as GetFloat, for bool values.
        /// </summary>
        public bool GetBool(bool @default, string name) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateBool>();
                AppStateBool newState;
                {
                    try {
                        var state = db.Get<AppStateBool>(name);
                        if (state != null) {
                            return state.Value;
                        }
                        newState = new AppStateBool
                        {
                            Key = name,
                            Value = @default
                        };
                    }
                    catch (Exception) {
                        newState = new AppStateBool
                        {
                            Key = name,
                            Value = @default
                        };
                    }
                }
                db.Insert(newState);
            }

            return @default;
        }

        /// <summary>
        /// Checks the string server table first, then the local string table, then inserts and
        /// returns the default.
        /// </summary>
        public string GetString(string @default, string name) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateStringServer>();
                {
                    try {
                        var state = db.Get<AppStateStringServer>(name);
                        if (state != null) {
                            return state.Value;
                        }
                    }
                    catch (Exception) {
                        //do nothing, let execution continue
                    }
                }
                
                db.CreateTable<AppStateString>();
                AppStateString newState;
                
                try {
                    var state = db.Get<AppStateString>(name);
                    if (state != null) {
                        return state.Value;
                    }
                    newState = new AppStateString
                    {
                        Key = name,
                        Value = @default
                    };
                }
                catch (Exception) {
                    newState = new AppStateString
                    {
                        Key = name,
                        Value = @default
                    };
                }
                db.Insert(newState);
            }

            return @default;
        }

        /// <summary>
        /// Replaces the row for name by deleting it, ignoring any error such as a missing row, then
        /// inserting; an insert alone would collide with the existing primary key.
        /// </summary>
        public void SaveString(string name, string value) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateString>();
                try
                {
                    db.Delete<AppStateString>(name);
                }
                catch (Exception)
                {
                    //do nothing because it might be missing?
                }

                var state = new AppStateString
                {
                    Key = name,
                    Value = value
                };
                db.Insert(state);
            }
        }

        /// <summary>
        /// Same delete-then-insert replacement as SaveString, for bool values.
        /// </summary>
        public void SaveBool(string name, bool value) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateBool>();
                try
                {
                    db.Delete<AppStateBool>(name);
                }
                catch (Exception)
                {
                    //do nothing because it might be missing?
                }

                var state = new AppStateBool
                {
                    Key = name,
                    Value = value
                };
                db.Insert(state);
            }
        }

        /// <summary>
        /// Same delete-then-insert replacement, for int values; it writes only the local table, so
        /// a server row with the same key still takes precedence in GetInt.
        /// </summary>
        public void SaveInt(string name, int value) {
            using (var db = Services.Database.GetConnection()) {
                db.CreateTable<AppStateInt>();
                try
                {
                    db.Delete<AppStateInt>(name);
                }
                catch (Exception)
                {
                    //do nothing because it might be missing?
                }

                var state = new AppStateInt
                {
                    Key = name,
                    Value = value
                };
                db.Insert(state);
            }
        }

        /// <summary>
        /// Row types mapped to their tables; Key is the primary key used by Get and Delete, and
        /// Preserve keeps the members from being removed by the linker.
        /// </summary>
        [Preserve(AllMembers = true)]
        [TableAttribute("AppState_int")]
        class AppStateInt {
            [NotNull, PrimaryKey, Column("Key")]
            public string Key { get; set; }
            public int Value { get; set; }
        }
        [Preserve(AllMembers = true)]
        [TableAttribute("AppState_float")]
        class AppStateFloat {
            [NotNull, PrimaryKey, Column("Key")]
            public string Key { get; set; }
            public float Value { get; set; }
        }
        [Preserve(AllMembers = true)]
        [TableAttribute("AppState_bool")]
        class AppStateBool {
            [NotNull, PrimaryKey, Column("Key")]
            public string Key { get; set; }
            public bool Value { get; set; }
        }
        [Preserve(AllMembers = true)]
        [TableAttribute("AppState_String")]
        class AppStateString {
            [NotNull, PrimaryKey, Column("Key")]
            public string Key { get; set; }

            [MaxLength(50)]
            public string Value { get; set; }
        }

        /// <summary>
        /// The server tables are read first by GetInt and GetString but are never written in this
        /// class.
        /// </summary>
        [Preserve(AllMembers = true)]
        [TableAttribute("AppState_int_server")]
        class AppStateIntServer
        {
            [NotNull, PrimaryKey, Column("Key")]
            public string Key { get; set; }
            public int Value { get; set; }
        }

        [Preserve(AllMembers = true)]
        [TableAttribute("AppState_string_server")]
        class AppStateStringServer
        {
            [NotNull, PrimaryKey, Column("Key")]
            public string Key { get; set; }

            [MaxLength(50)]
            public string Value { get; set; }
        }



        /// <summary>
        /// Uses a connection owned by the caller, which opens and disposes it, and creates each of
        /// the six state tables on it.
        /// </summary>
        public static void ReloadDB(IDbConnection db)
        {
            AppStateBool c = new AppStateBool();
            c.Key = "test";
            c.Value = true;

            AppStateFloat f = new AppStateFloat();
            f.Key = "test";
            f.Value = .01f;

            AppStateInt i = new AppStateInt();
            i.Key = "test";
            i.Value = 1;

            AppStateIntServer i2 = new AppStateIntServer();
            i2.Key = "test";
            i2.Value = 1;

            AppStateString t = new AppStateString();
            t.Key = "test";
            t.Value = "test";

            AppStateStringServer t2 = new AppStateStringServer();
            t2.Key = "test";
            t2.Value = "test";


            db.CreateTable<AppStateInt>();
            db.CreateTable<AppStateFloat>();
            db.CreateTable<AppStateBool>();
            db.CreateTable<AppStateString>();
            db.CreateTable<AppStateIntServer>();
            db.CreateTable<AppStateStringServer>();
        }
    }
}
