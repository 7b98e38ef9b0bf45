/*
 * Defines two repair levels; Safe is the default zero value.
 */
namespace LorreVex.Repair;

public enum RepairLevel
{
    Safe,
    Advanced
}
