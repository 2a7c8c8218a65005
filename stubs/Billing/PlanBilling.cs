// Stand-in for the billing service that sells the paid plan (ZalneRio Plus), which cannot be had
// here. It answers that no user has paid; only a test's own call may mark a user paid.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

namespace Billing
{
    public static class PlanBilling
    {
        static readonly HashSet<string> paidUsers = new HashSet<string>();

        public static bool HasPaidPlan(string email)
        {
            lock (paidUsers)
                return paidUsers.Contains(email ?? "");
        }

        internal static void SetPaidForTest(string email)
        {
            lock (paidUsers)
                paidUsers.Add(email);
        }
    }
}
