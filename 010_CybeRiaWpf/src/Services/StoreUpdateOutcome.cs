/*
 * Lists the three outcomes a store update can report: completed, deferred or failed.
 */
namespace CybeRia.Wpf.Services;

public enum StoreUpdateOutcome
{
    Completed,
    Deferred,
    Failed
}
