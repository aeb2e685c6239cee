/*
 * Declares two enums; All and Name are their zero defaults.
 */
namespace MimirsWell
{
    internal enum ItemFilter { All, Materials, Food, Weapons, Armor, Tools, Misc }
    internal enum SortMode { Name, Amount, Weight }
}
