/*
 * Runs the wrapper's account calls once from the command line. The first argument becomes a bearer
 * Authorization header for an IUSWrapperUnit. The unit then reads the caller's user, creates a
 * realm named by the second argument, lists the caller's realms, creates a grant in the new realm
 * and looks up that realm's grants. The order matters because the grant and the lookup need the
 * realm id that CreateRealm returns. The exit code is 2 for a wrong argument count, 1 when the
 * wrapper throws IUSWrapperException, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Net;
using IUSWrapper;

namespace IUSWrapperExample
{
    /// <summary>
    /// A caller of IUSWrapperUnit. Arguments: an access token and a realm name. The service's base
    /// URL comes from the IUS_BASE_URL setting.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: IUSWrapperExample.exe <access token> <realm name>");
                return 2;
            }

            WebHeaderCollection headers = new WebHeaderCollection();
            headers.Add("Authorization", "Bearer " + args[0]);
            IUSWrapperUnit unit = new IUSWrapperUnit(headers);

            try
            {
                User user = unit.GetUserInfo();
                Console.WriteLine("User: " + user.username);

                // The one argument serves as both realmName and the sole display name.
                Realm realm = unit.CreateRealm(new Realm { realmName = args[1], displayName = new string[] { args[1] } });
                Console.WriteLine("Created realm " + realm.realmId + ": " + realm.realmName);

                List<string> realms = new List<string>();
                foreach (RealmInfo info in unit.GetRealmsList(null, null, null, null).realm)
                {
                    realms.Add(info.realmId + " " + String.Join("/", info.displayName));
                }
                Console.WriteLine("Realms: " + String.Join(", ", realms));

                Grant grant = unit.CreateGrant(new Grant { realmId = realm.realmId, offeringId = "example.offering", status = "ACTIVE" });
                Console.WriteLine("Created grant " + grant.grantId + " in realm " + grant.realmId);

                List<string> grants = new List<string>();
                foreach (GrantInfo info in unit.LookUpGrants(grant.offeringId, realm.realmId).grant)
                {
                    grants.Add(info.grantId + " " + info.offeringId + " " + info.status);
                }
                Console.WriteLine("Grants of realm " + realm.realmId + ": " + String.Join(", ", grants));
            }
            catch (IUSWrapperException e)
            {
                // Prints the number and the enum name, for example 404 NotFound, then the
                // description.
                Console.Error.WriteLine("Error " + (int)e.StatusCode + " " + e.StatusCode + ": " + e.StatusDescription);
                return 1;
            }

            return 0;
        }
    }
}
