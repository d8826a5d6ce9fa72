/*
 * Wraps one SQLite file, LantaNia.db3 in the app data directory, that holds the app's model
 * tables. The constructor opens the connection kept in the public db field, which AppUserData
 * queries directly. CreateTables, RecreateDBData and CleanDBData each open a fresh connection into
 * db, change the schema and then set db to null, so the same instance has no connection
 * afterwards. These three are async void: callers cannot await them, and their errors are
 * swallowed or logged inside.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using SQLite;
using LantaNia.AppModel;

namespace LantaNia.AppData
{
    public class SQLiteHelper
    {
        public SQLiteAsyncConnection db;
        private const string DatabaseFilename = "LantaNia.db3";
        /// <summary>
        /// With Create, the database file is made on first open instead of the open failing because
        /// the file is missing.
        /// </summary>
        private const SQLiteOpenFlags Flags =
            SQLiteOpenFlags.ReadWrite |
            SQLiteOpenFlags.Create |
            SQLiteOpenFlags.SharedCache;

        private string DatabasePath
        {
            get
            {
                return System.IO.Path.Combine(FileSystem.AppDataDirectory, DatabaseFilename);
            }
        }
        /// <summary>
        /// A failed open is swallowed, which leaves db null.
        /// </summary>
        public SQLiteHelper()
        {
            try
            {
                db = new SQLiteAsyncConnection(DatabasePath, Flags);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// CreateTableAsync creates each table from its model type. On an existing table it only
        /// adds missing columns, so this can run repeatedly without losing rows.
        /// </summary>
        public async void CreateTables()
        {
            try
            {
                db = new SQLiteAsyncConnection(DatabasePath, Flags);
                await db.CreateTableAsync<AppUserModel>();
                await db.CreateTableAsync<AppFeesModel>();
                await db.CreateTableAsync<AppTripCancelTypeModel>();
                await db.CreateTableAsync<AppTripModel>();
                await db.CreateTableAsync<AppTripHistoryModel>();
                await db.CreateTableAsync<AppMessageModel>();
                db = null;
            }
            catch (TypeInitializationException) { }
            catch (Exception) { }
        }
        /// <summary>
        /// Empties every model table except Users by dropping and recreating it. The stored driver
        /// survives, while fees, cancel types, trips, trip history and messages are lost.
        /// </summary>
        public async void RecreateDBData()
        {
            try
            {
                db = new SQLiteAsyncConnection(DatabasePath, Flags);
                await db.DropTableAsync<AppFeesModel>();
                await db.DropTableAsync<AppTripCancelTypeModel>();
                await db.DropTableAsync<AppTripModel>();
                await db.DropTableAsync<AppTripHistoryModel>();
                await db.DropTableAsync<AppMessageModel>();

                await db.CreateTableAsync<AppFeesModel>();
                await db.CreateTableAsync<AppTripCancelTypeModel>();
                await db.CreateTableAsync<AppTripModel>();
                await db.CreateTableAsync<AppTripHistoryModel>();
                await db.CreateTableAsync<AppMessageModel>();
                db = null;
            }
            catch (TypeInitializationException) { }
            catch (Exception ex) { Gbl.LogErrorHttp("SQLiteHelper.RecreateDBData:" + ex.Message); }
        }
        /// <summary>
        /// Wipes trips and trip history only when no trip has Sync false; if even one unsynced trip
        /// exists, both tables are kept as they are.
        /// </summary>
        public async void CleanDBData()
        {
            try
            {
                db = new SQLiteAsyncConnection(DatabasePath, Flags);
                // Only the row count matters here, so selecting autoid alone is enough.
                string strselect = $"SELECT autoid FROM Trips WHERE Sync=false;";
                List<AppTripModel> renglones = await db.QueryAsync<AppTripModel>(strselect);
                if (renglones.Count <= 0)
                {
                    await db.DropTableAsync<AppTripModel>();
                    await db.DropTableAsync<AppTripHistoryModel>();
                    await db.CreateTableAsync<AppTripModel>();
                    await db.CreateTableAsync<AppTripHistoryModel>();
                }

                db = null;
            }
            catch (TypeInitializationException ex)
            {
                Gbl.LogErrorHttp("SQLiteHelper.CleanDBData:" + ex.Message);
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("SQLiteHelper.CleanDBData:" + ex.Message);
            }
        }
    }
}
