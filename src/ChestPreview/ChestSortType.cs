namespace ChestPreview;

/// <summary>
/// Orders preview items by item name, value or weight, or keeps them in slot order (None).
/// </summary>
internal enum ChestSortType
{
    Name,

    Value,

    Weight,

    None
}
