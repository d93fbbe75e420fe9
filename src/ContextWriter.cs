using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.ServiceModel;
using System.IdentityModel.Claims;
using System.Configuration;
using System.Data.SqlClient;

namespace MinoTia.Security.Authorization.ContextWriter
{
    public class ContextWriter
    {
        static string RoleClaimType = "http://schemas.microsoft.com/xsi/2005/05/role";
        static string CurrentDomainClaimType = "urn:minotia:security:authorization/CurrentDomain";
        static string SuperUserClaimType = "urn:minotia:security:authorization/SuperUser";
        static string PKsClaimType = "urn:minotia:security:authorization/PKs";

        /// <summary>
        /// Write context into the database from which the passed in connection was created.
        /// </summary>
        public static void WriteContext(SqlConnection connection)
        {
            string currentDomain = GetContextString(GetContextClaimSet(CurrentDomainClaimType), CurrentDomainClaimType);
            // Any non-empty value counts as super-user, so even "false" gives true.
            bool isSuperUser = !string.IsNullOrEmpty(GetContextString(GetContextClaimSet(SuperUserClaimType), SuperUserClaimType));
            string pks = GetContextString(GetContextClaimSet(PKsClaimType), PKsClaimType);

            // With no caller context or claim, the key list is blank and no keys are written.
            if( pks == null )
                pks = string.Empty;
            WriteContext(connection, pks, currentDomain, isSuperUser);
        }

        /// <summary>
        /// Close the connection if it is open.
        /// </summary>
        public static void ClearContext(SqlConnection connection)
        {
            if (connection.State == ConnectionState.Open)
                connection.Close();
        }

        #region private methods
        // write context into the attached database, if context writer is enabled in the application settings
        private static void WriteContext(SqlConnection connection, string pks, string currentDomain, bool isSuperUser)
        {
            // Only the exact value "1" writes the context. A missing setting skips the write and
            // leaves the connection as it was.
            if (ConfigurationManager.AppSettings["UseSecurityContext"] != "1")
                return;

            if (connection.State != ConnectionState.Open)
                connection.Open();
            DBUtil.ExecuteCommand(connection, SetContextInfo(pks, currentDomain, isSuperUser));
        }

        //
        // this is used to pass is super user, current domain and pks as a hex-encoded context info to the attached database
        //
        private static string SetContextInfo(string pks, string domain, bool isSuperUser)
        {
            string cmdText = "SET CONTEXT_INFO 0x";
            cmdText += (isSuperUser ? "0001" : "0000");

            // pad domain
            if (domain == null)
                domain = "";
            // The domain takes a fixed 26-byte slot after the 2-byte flag, so the keys always
            // start at byte 28. A longer domain is cut to 26 characters.
            string paddedDomain = domain.PadRight(26).Substring(0, 26);
            // Non-ASCII characters become '?'.
            byte[] domainBytes = Encoding.ASCII.GetBytes(paddedDomain);
            // Write the domain bytes after the super user flag.
            for (int i = 0; i < domainBytes.Length; ++i)
            {
                cmdText += domainBytes[i].ToString("X2");
            }

            // Fill the 50 pks
            if (pks == null)
                pks = "";
            string[] keys = pks.Split(',');
            // Only the first 50 comma-separated entries are read. Blank entries are skipped and
            // leave no gap.
            for (int i = 0; i < Math.Min(keys.Length, 50); ++i)
            {
                // skip white spaces.
                if (keys[i].Trim() == string.Empty)
                    continue;
                // Each key is written as four hex digits, so 10 becomes 000A and 300 becomes 012C.
                // Keys run from 0 to 65535; a key outside that range throws OverflowException and
                // a non-numeric key throws FormatException.
                cmdText += ushort.Parse(keys[i]).ToString("X2").PadLeft(4, '0');
            }
            return cmdText;
        }

        private static ClaimSet GetContextClaimSet( string claimType )
        {
            if (OperationContext.Current == null || OperationContext.Current.ServiceSecurityContext == null)
                return null;
            foreach (ClaimSet set in OperationContext.Current.ServiceSecurityContext.AuthorizationContext.ClaimSets)
            {
                foreach (Claim claim in set)
                {
                    // Returns the first set holding the claim type. Matching claims in later sets
                    // are ignored.
                    if (claim.ClaimType == claimType)
                        return set;
                }
            }

            return null;
        }

        // claim set could be null, return null
        private static string GetContextString(ClaimSet claimSet, string claimType)
        {
            if (claimSet == null)
                return null;
            StringBuilder builder = new StringBuilder();
            foreach (Claim claim in claimSet)
            {
                if (claim.ClaimType == claimType)
                {
                    // Several claims of one type are joined with commas, so multiple key claims
                    // merge into one list.
                    builder.Append(claim.Resource);
                    builder.Append(",");
                }
            }

            //remove end comma.
            if( builder.Length > 0 )
                builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }
        #endregion
    }
}
