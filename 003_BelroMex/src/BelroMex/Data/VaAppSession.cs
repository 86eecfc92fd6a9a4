/*
 * Keeps one auditor's state in the web session as a single serializable object under one key: the
 * store database login, the user's identity and rights, and the desk binding reported at
 * activation. Get reads it back, and Set writes it or removes it when given null.
 */
using System;
using System.Web;

namespace BelroMex.Data
{
    /// <summary>
    ///  One auditor's state on one server, kept in the session.
    /// </summary>
    [Serializable]
    public sealed class VaAppSession
    {
        /// <summary>
        /// This is the only session slot the class reads or writes, so Get and Set agree through
        /// this key.
        /// </summary>
        public const string Key = "lormetro-vaapp";

        public string Slug;
        public string StoreName;

        // store database login
        public string Server;
        public string Database;
        public string SqlUser;
        public string SqlPass;
        /// <summary>
        /// Seconds, passed as the last argument to Db.BuildConnectionString; it stays 30 unless a
        /// caller changes it.
        /// </summary>
        public int    Timeout = 30;

        public int    Uid;
        public string UserName;
        public string DisplayName;
        public bool   IsAdmin;
        public bool   CanApprove;
        public bool   ReadOnly;
        public int    DaysLeft;

        /// <summary>dongle | serial.</summary>
        public string BindKind;
        /// <summary>The desk's number: the dongle serial, or the serial.</summary>
        public string BindId;
        /// <summary>The desk's VAT number.</summary>
        public string BindVat;

        /// <summary>The machine identity sent at activation, passed on to the licence check.</summary>
        public string BindDevice;
        public string BindDeviceName;
        public string BindPlatform;
        /// <summary>The build the client reports at activation.</summary>
        public int    AppBuild;

        /// <summary>Rebuilt from the fields rather than stored.</summary>
        public string ConnectionString
        {
            // Rebuilt on every read, so a change to Server, Database, SqlUser, SqlPass or Timeout
            // shows up at the next access.
            get { return Db.BuildConnectionString(Server, Database, SqlUser, SqlPass, Timeout); }
        }

        public static VaAppSession Get(HttpContextBase ctx)
        {
            // Returns null when there is no context or session, or when the slot holds something
            // other than a VaAppSession.
            if (ctx == null || ctx.Session == null) return null;
            return ctx.Session[Key] as VaAppSession;
        }

        public static void Set(HttpContextBase ctx, VaAppSession s)
        {
            if (ctx == null || ctx.Session == null) return;
            // Passing null clears the slot, and Get then returns null.
            if (s == null) ctx.Session.Remove(Key);
            else ctx.Session[Key] = s;
        }
    }
}
