namespace ChestPreview;

/// <summary>
/// Orders preview items by item name, value or weight.
/// </summary>
internal enum ChestSortType
{
    Name,

    Value,

    Weight
}
