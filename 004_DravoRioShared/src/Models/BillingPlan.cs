/*
 * Two billing periods; unlike the IPC enums, no string converter attribute.
 */
namespace DravoRio.Shared.Models;

public enum BillingPlan
{
    Monthly,
    Annual
}
