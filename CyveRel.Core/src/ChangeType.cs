/*
 * Kinds of difference between two snapshots, with explicit numeric values so each member keeps its
 * number if the enum is reordered.
 */
namespace CyveRel.Core;

public enum ChangeType
{
    Added = 0,
    Removed = 1,
    Modified = 2,
    Reenabled = 3,
}
