namespace FENVETIA.UI.Config;

/// <summary>
/// Responsive wave-grid defaults.
/// Each preset defines a complete set of dimensions optimized for its tile count.
/// </summary>
public static class WaveGridDefaults
{
    // ========== RESPONSIVE PRESET SELECTOR ==========
    
    /// <summary>
    /// Active preset (1-7). Each preset defines complete dimensions for its tile count.
    /// Change this to switch between different tile layouts.
    /// 
    /// Preset 1: 12 tiles (4×3) - Generous spacing [DEFAULT]
    /// Preset 2: 16 tiles (4×4) - Balanced
    /// Preset 3: 24 tiles (6×4) - Normal spacing
    /// Preset 4: 30 tiles (6×5) - Tight spacing
    /// Preset 5: 36 tiles (6×6) - Very tight spacing
    /// Preset 6: 40 tiles (8×5) - Compact spacing
    /// Preset 7: 48 tiles (8×6) - Very compact spacing
    /// </summary>
    private const int ACTIVE_PRESET = 1;
    
    // ========== CORE GRID DIMENSIONS (read from active preset) ==========
    
    // DO NOT EDIT THOSE 2 BELOW!
    private const int DEFAULT_COLUMNS = 4;  // Default fallback (Preset 1)
    private const int DEFAULT_ROWS = 3;     // Default fallback (Preset 1)

    // Controls how many tiles per row/column
    public static int Columns => GridColumns;
    public static int Rows => GridRows;
    public static int MaxTiles => TotalTiles;

    // Preset-driven dimensions
    public static int GridColumns {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.GridColumns,
                2 => Preset2_16Tiles.GridColumns,
                3 => Preset3_24Tiles.GridColumns,
                4 => Preset4_30Tiles.GridColumns,
                5 => Preset5_36Tiles.GridColumns,
                6 => Preset6_40Tiles.GridColumns,
                7 => Preset7_48Tiles.GridColumns,
                _ => DEFAULT_COLUMNS
            };
        }
    }
    
    public static int GridRows {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.GridRows,
                2 => Preset2_16Tiles.GridRows,
                3 => Preset3_24Tiles.GridRows,
                4 => Preset4_30Tiles.GridRows,
                5 => Preset5_36Tiles.GridRows,
                6 => Preset6_40Tiles.GridRows,
                7 => Preset7_48Tiles.GridRows,
                _ => DEFAULT_ROWS
            };
        }
    }
    
    public static int TotalTiles => GridColumns * GridRows;

    // Each tile height MUST BE greater or equal than legacy control (WaveformControl_Dratano.cs) MinWidth + MinHeight !!!
    // Each tile dimensions - strictly from active preset
    public static double TileWidth {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.TileWidth,
                2 => Preset2_16Tiles.TileWidth,
                3 => Preset3_24Tiles.TileWidth,
                4 => Preset4_30Tiles.TileWidth,
                5 => Preset5_36Tiles.TileWidth,
                6 => Preset6_40Tiles.TileWidth,
                7 => Preset7_48Tiles.TileWidth,
                _ => 320d
            };
        }
    }
    
    public static double TileHeight {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.TileHeight,
                2 => Preset2_16Tiles.TileHeight,
                3 => Preset3_24Tiles.TileHeight,
                4 => Preset4_30Tiles.TileHeight,
                5 => Preset5_36Tiles.TileHeight,
                6 => Preset6_40Tiles.TileHeight,
                7 => Preset7_48Tiles.TileHeight,
                _ => 180d
            };
        }
    }
    public const double MinTileWidth = 180;
    public const double MinTileHeight = 110;

    // Header box height (interactiv title) - from active preset
    public static double TitleBoxHeight {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.TitleBoxHeight,
                2 => Preset2_16Tiles.TitleBoxHeight,
                3 => Preset3_24Tiles.TitleBoxHeight,
                4 => Preset4_30Tiles.TitleBoxHeight,
                5 => Preset5_36Tiles.TitleBoxHeight,
                6 => Preset6_40Tiles.TitleBoxHeight,
                7 => Preset7_48Tiles.TitleBoxHeight,
                _ => 24d
            };
        }
    }
    
    public static double TitleFontSize {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.TitleFontSize,
                2 => Preset2_16Tiles.TitleFontSize,
                3 => Preset3_24Tiles.TitleFontSize,
                4 => Preset4_30Tiles.TitleFontSize,
                5 => Preset5_36Tiles.TitleFontSize,
                6 => Preset6_40Tiles.TitleFontSize,
                7 => Preset7_48Tiles.TitleFontSize,
                _ => 11d
            };
        }
    }

    // Header subcontrols / pattern 'EV', for example - from active preset
    public static double PositionDropdownHeight {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.PositionDropdownHeight,
                2 => Preset2_16Tiles.PositionDropdownHeight,
                3 => Preset3_24Tiles.PositionDropdownHeight,
                4 => Preset4_30Tiles.PositionDropdownHeight,
                5 => Preset5_36Tiles.PositionDropdownHeight,
                6 => Preset6_40Tiles.PositionDropdownHeight,
                7 => Preset7_48Tiles.PositionDropdownHeight,
                _ => 26d
            };
        }
    }
    
    public static double PositionDropdownWidth {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.PositionDropdownWidth,
                2 => Preset2_16Tiles.PositionDropdownWidth,
                3 => Preset3_24Tiles.PositionDropdownWidth,
                4 => Preset4_30Tiles.PositionDropdownWidth,
                5 => Preset5_36Tiles.PositionDropdownWidth,
                6 => Preset6_40Tiles.PositionDropdownWidth,
                7 => Preset7_48Tiles.PositionDropdownWidth,
                _ => 60d
            };
        }
    }

    // Function buttons: [X] [I] [A] - from active preset
    public static double ButtonHeight {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.ButtonHeight,
                2 => Preset2_16Tiles.ButtonHeight,
                3 => Preset3_24Tiles.ButtonHeight,
                4 => Preset4_30Tiles.ButtonHeight,
                5 => Preset5_36Tiles.ButtonHeight,
                6 => Preset6_40Tiles.ButtonHeight,
                7 => Preset7_48Tiles.ButtonHeight,
                _ => 24d
            };
        }
    }
    
    public static double ButtonWidth {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.ButtonWidth,
                2 => Preset2_16Tiles.ButtonWidth,
                3 => Preset3_24Tiles.ButtonWidth,
                4 => Preset4_30Tiles.ButtonWidth,
                5 => Preset5_36Tiles.ButtonWidth,
                6 => Preset6_40Tiles.ButtonWidth,
                7 => Preset7_48Tiles.ButtonWidth,
                _ => 75d
            };
        }
    }
    
    public static double ButtonFontSize {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.ButtonFontSize,
                2 => Preset2_16Tiles.ButtonFontSize,
                3 => Preset3_24Tiles.ButtonFontSize,
                4 => Preset4_30Tiles.ButtonFontSize,
                5 => Preset5_36Tiles.ButtonFontSize,
                6 => Preset6_40Tiles.ButtonFontSize,
                7 => Preset7_48Tiles.ButtonFontSize,
                _ => 10d
            };
        }
    }

    // Waveform area (very important for frequency resolution) - from active preset
    public static double WaveformHeight {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.WaveformHeight,
                2 => Preset2_16Tiles.WaveformHeight,
                3 => Preset3_24Tiles.WaveformHeight,
                4 => Preset4_30Tiles.WaveformHeight,
                5 => Preset5_36Tiles.WaveformHeight,
                6 => Preset6_40Tiles.WaveformHeight,
                7 => Preset7_48Tiles.WaveformHeight,
                _ => 40d
            };
        }
    }

    // Sliders: [I][A] GAIN - from active preset
    public static double SliderHeight {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.SliderHeight,
                2 => Preset2_16Tiles.SliderHeight,
                3 => Preset3_24Tiles.SliderHeight,
                4 => Preset4_30Tiles.SliderHeight,
                5 => Preset5_36Tiles.SliderHeight,
                6 => Preset6_40Tiles.SliderHeight,
                7 => Preset7_48Tiles.SliderHeight,
                _ => 20d
            };
        }
    }
    
    public static double SliderWidth {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.SliderWidth,
                2 => Preset2_16Tiles.SliderWidth,
                3 => Preset3_24Tiles.SliderWidth,
                4 => Preset4_30Tiles.SliderWidth,
                5 => Preset5_36Tiles.SliderWidth,
                6 => Preset6_40Tiles.SliderWidth,
                7 => Preset7_48Tiles.SliderWidth,
                _ => 45d
            };
        }
    }
    // Checkboxes [ ]I [ ]A - from active preset
    public static double CheckboxSize {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.CheckboxSize,
                2 => Preset2_16Tiles.CheckboxSize,
                3 => Preset3_24Tiles.CheckboxSize,
                4 => Preset4_30Tiles.CheckboxSize,
                5 => Preset5_36Tiles.CheckboxSize,
                6 => Preset6_40Tiles.CheckboxSize,
                7 => Preset7_48Tiles.CheckboxSize,
                _ => 16d
            };
        }
    }

    // Layout controls - from active preset
    public static double ControlSpacing {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.ControlSpacing,
                2 => Preset2_16Tiles.ControlSpacing,
                3 => Preset3_24Tiles.ControlSpacing,
                4 => Preset4_30Tiles.ControlSpacing,
                5 => Preset5_36Tiles.ControlSpacing,
                6 => Preset6_40Tiles.ControlSpacing,
                7 => Preset7_48Tiles.ControlSpacing,
                _ => 4d
            };
        }
    }
    
    public static double SmallFontSize {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.SmallFontSize,
                2 => Preset2_16Tiles.SmallFontSize,
                3 => Preset3_24Tiles.SmallFontSize,
                4 => Preset4_30Tiles.SmallFontSize,
                5 => Preset5_36Tiles.SmallFontSize,
                6 => Preset6_40Tiles.SmallFontSize,
                7 => Preset7_48Tiles.SmallFontSize,
                _ => 9d
            };
        }
    }
    
    // ========== TILE SPACING - From active preset ==========
    
    public static double TileMarginHorizontal {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.TileMarginHorizontal,
                2 => Preset2_16Tiles.TileMarginHorizontal,
                3 => Preset3_24Tiles.TileMarginHorizontal,
                4 => Preset4_30Tiles.TileMarginHorizontal,
                5 => Preset5_36Tiles.TileMarginHorizontal,
                6 => Preset6_40Tiles.TileMarginHorizontal,
                7 => Preset7_48Tiles.TileMarginHorizontal,
                _ => 4d
            };
        }
    }
    
    public static double TileMarginVertical {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.TileMarginVertical,
                2 => Preset2_16Tiles.TileMarginVertical,
                3 => Preset3_24Tiles.TileMarginVertical,
                4 => Preset4_30Tiles.TileMarginVertical,
                5 => Preset5_36Tiles.TileMarginVertical,
                6 => Preset6_40Tiles.TileMarginVertical,
                7 => Preset7_48Tiles.TileMarginVertical,
                _ => 4d
            };
        }
    }
    
    // Border thickness around all tiles - from active preset
    public static double GridPadding {
        get {
            return ACTIVE_PRESET switch
            {
                1 => Preset1_12Tiles.GridPadding,
                2 => Preset2_16Tiles.GridPadding,
                3 => Preset3_24Tiles.GridPadding,
                4 => Preset4_30Tiles.GridPadding,
                5 => Preset5_36Tiles.GridPadding,
                6 => Preset6_40Tiles.GridPadding,
                7 => Preset7_48Tiles.GridPadding,
                _ => 6d
            };
        }
    }

    // ========== CALCULATED GRID DIMENSIONS ==========

    // Automatically calculates total grid size including padding
    public static double TotalGridWidth =>
        TileWidth * GridColumns + (TileMarginHorizontal * (GridColumns - 1)) + (GridPadding * 2);

    public static double TotalGridHeight =>
        TileHeight * GridRows + (TileMarginVertical * (GridRows - 1)) + (GridPadding * 2);

    private static class Preset1_12Tiles
    {
        public const int GridColumns = WaveGridDefaults.DEFAULT_COLUMNS;
        public const int GridRows = WaveGridDefaults.DEFAULT_ROWS;
        public const double TileWidth = 320;
        public const double TileHeight = 180;
        public const double TitleBoxHeight = 24;
        public const double TitleFontSize = 11;
        public const double PositionDropdownHeight = 26;
        public const double PositionDropdownWidth = 60;
        public const double ButtonHeight = 24;
        public const double ButtonWidth = 75;
        public const double ButtonFontSize = 10;
        public const double WaveformHeight = 40;
        public const double SliderHeight = 20;
        public const double SliderWidth = 45;
        public const double CheckboxSize = 16;
        public const double ControlSpacing = 4;
        public const double SmallFontSize = 9;
        public const double TileMarginHorizontal = 4;
        public const double TileMarginVertical = 4;
        public const double GridPadding = 6;
    }
    private static class Preset2_16Tiles
    {
        public const int GridColumns = 4;
        public const int GridRows = 4;
        public const double TileWidth = 300;
        public const double TileHeight = 170;
        public const double TitleBoxHeight = 22;
        public const double TitleFontSize = 10;
        public const double PositionDropdownHeight = 24;
        public const double PositionDropdownWidth = 55;
        public const double ButtonHeight = 22;
        public const double ButtonWidth = 70;
        public const double ButtonFontSize = 9;
        public const double WaveformHeight = 35;
        public const double SliderHeight = 18;
        public const double SliderWidth = 40;
        public const double CheckboxSize = 15;
        public const double ControlSpacing = 3;
        public const double SmallFontSize = 8;
        public const double TileMarginHorizontal = 3;
        public const double TileMarginVertical = 3;
        public const double GridPadding = 5;
    }
    private static class Preset3_24Tiles
    {
        public const int GridColumns = 6;
        public const int GridRows = 4;
        public const double TileWidth = 260;
        public const double TileHeight = 155;
        public const double TitleBoxHeight = 20;
        public const double TitleFontSize = 10;
        public const double PositionDropdownHeight = 22;
        public const double PositionDropdownWidth = 52;
        public const double ButtonHeight = 20;
        public const double ButtonWidth = 65;
        public const double ButtonFontSize = 9;
        public const double WaveformHeight = 30;
        public const double SliderHeight = 17;
        public const double SliderWidth = 38;
        public const double CheckboxSize = 14;
        public const double ControlSpacing = 3;
        public const double SmallFontSize = 8;
        public const double TileMarginHorizontal = 3;
        public const double TileMarginVertical = 3;
        public const double GridPadding = 5;
    }
    private static class Preset4_30Tiles
    {
        public const int GridColumns = 6;
        public const int GridRows = 5;
        public const double TileWidth = 260;
        public const double TileHeight = 150;
        public const double TitleBoxHeight = 20;
        public const double TitleFontSize = 9;
        public const double PositionDropdownHeight = 22;
        public const double PositionDropdownWidth = 52;
        public const double ButtonHeight = 20;
        public const double ButtonWidth = 65;
        public const double ButtonFontSize = 9;
        public const double WaveformHeight = 28;
        public const double SliderHeight = 17;
        public const double SliderWidth = 38;
        public const double CheckboxSize = 14;
        public const double ControlSpacing = 3;
        public const double SmallFontSize = 8;
        public const double TileMarginHorizontal = 3;
        public const double TileMarginVertical = 3;
        public const double GridPadding = 5;
    }
    private static class Preset5_36Tiles
    {
        public const int GridColumns = 6;
        public const int GridRows = 6;
        public const double TileWidth = 235;
        public const double TileHeight = 140;
        public const double TitleBoxHeight = 19;
        public const double TitleFontSize = 9;
        public const double PositionDropdownHeight = 21;
        public const double PositionDropdownWidth = 51;
        public const double ButtonHeight = 19;
        public const double ButtonWidth = 60;
        public const double ButtonFontSize = 9;
        public const double WaveformHeight = 28;
        public const double SliderHeight = 17;
        public const double SliderWidth = 37;
        public const double CheckboxSize = 14;
        public const double ControlSpacing = 2;
        public const double SmallFontSize = 8;
        public const double TileMarginHorizontal = 3;
        public const double TileMarginVertical = 3;
        public const double GridPadding = 4;
    }
    private static class Preset6_40Tiles
    {
        public const int GridColumns = 8;
        public const int GridRows = 5;
        public const double TileWidth = 220;
        public const double TileHeight = 135;
        public const double TitleBoxHeight = 18;
        public const double TitleFontSize = 9;
        public const double PositionDropdownHeight = 20;
        public const double PositionDropdownWidth = 50;
        public const double ButtonHeight = 18;
        public const double ButtonWidth = 55;
        public const double ButtonFontSize = 8;
        public const double WaveformHeight = 25;
        public const double SliderHeight = 16;
        public const double SliderWidth = 35;
        public const double CheckboxSize = 13;
        public const double ControlSpacing = 2;
        public const double SmallFontSize = 8;
        public const double TileMarginHorizontal = 2;
        public const double TileMarginVertical = 2;
        public const double GridPadding = 4;
    }
    private static class Preset7_48Tiles
    {
        public const int GridColumns = 8;
        public const int GridRows = 6;
        public const double TileWidth = 200;
        public const double TileHeight = 120;
        public const double TitleBoxHeight = 16;
        public const double TitleFontSize = 8;
        public const double PositionDropdownHeight = 18;
        public const double PositionDropdownWidth = 45;
        public const double ButtonHeight = 16;
        public const double ButtonWidth = 50;
        public const double ButtonFontSize = 7;
        public const double WaveformHeight = 20;
        public const double SliderHeight = 14;
        public const double SliderWidth = 30;
        public const double CheckboxSize = 12;
        public const double ControlSpacing = 2;
        public const double SmallFontSize = 7;
        public const double TileMarginHorizontal = 2;
        public const double TileMarginVertical = 2;
        public const double GridPadding = 3;
    }
}
