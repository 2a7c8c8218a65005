using Billing;

namespace GarraNor
{
    /// <summary>
    /// The paid-plan (ZalneRio Plus) check of the signed-in user, answered by the billing service.
    /// </summary>
    public class ValidateManager
    {
        public bool Validate()
        {
            return PlanBilling.HasPaidPlan(Properties.Settings.Default.email);
        }
    }
}
