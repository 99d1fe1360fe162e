namespace WinBins.Models
{
    // DataContractJsonSerializer writes enums as numbers, so the member order below is part of
    // the config.json format and new members go at the end.

    public enum BinItemKind
    {
        File,
        Folder,
        WebUrl,
        PackagedApp,
        SystemCommand,
        Snippet,
        SubBin
    }

    public enum BinWindowStyle
    {
        Normal,
        Maximized,
        Minimized
    }

    public enum BinThemeMode
    {
        Dark,
        Light,
        System
    }

    public enum BinBackdropStyle
    {
        Acrylic,
        Mica,
        Solid
    }

    public enum BinFlyoutDensity
    {
        Normal,
        Compact,
        Spacious
    }

    public enum BinSectionLayout
    {
        Tabs,
        StackedHeaders
    }

    public enum BinIconMode
    {
        GridMosaic,
        Grid3x3,
        FannedStack,
        BadgeMonogram,
        CustomIcon
    }

    public enum LiveFolderSortOrder
    {
        NewestFirst,
        NameAscending,
        TypeThenName
    }
}
