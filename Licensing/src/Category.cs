/*
 * Defines eight ordered categories, whose default underlying values run from 0 to 7.
 */
namespace Licensing {
    internal enum Category {
        Slot0,
        Slot1,
        Slot2,
        Slot3,
        Slot4,
        Slot5,
        Slot6,
        Slot7
    }
}
