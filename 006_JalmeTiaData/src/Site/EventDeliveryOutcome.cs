/*
 * Three results of delivering an event: delivered, refused, or not yet.
 */
namespace JalmeTia.Data.Site;

public enum EventDeliveryOutcome
{
    Delivered,
    Refused,
    NotYet,
}
