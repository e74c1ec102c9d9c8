namespace FENVETIA.UI {
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        #pragma warning disable 1591

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MainWindow_PreviewKeyDown);
            return;
            case 2:
            this.AppTaskbar = ((System.Windows.Shell.TaskbarItemInfo)(target));
            return;
            case 3:
            this.NotifyBell = ((FENVETIA.UI.Controls.NotificationBell)(target));
            return;
            case 4:
            
            #line 49 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExit);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 50 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnNewSession);
            
            #line default
            #line hidden
            return;
            case 6:
            
            #line 51 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnEditSessions);
            
            #line default
            #line hidden
            return;
            case 7:
            
            #line 52 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnShowMigrationStatus);
            
            #line default
            #line hidden
            return;
            case 8:
            
            #line 53 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.CleanupButton_Click);
            
            #line default
            #line hidden
            return;
            case 9:
            
            #line 54 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDatabaseLocation);
            
            #line default
            #line hidden
            return;
            case 10:
            
            #line 55 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMergeDatabase);
            
            #line default
            #line hidden
            return;
            case 11:
            
            #line 56 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.FreshBtn_Click);
            
            #line default
            #line hidden
            return;
            case 12:
            
            #line 57 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExportProfile);
            
            #line default
            #line hidden
            return;
            case 13:
            
            #line 60 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnImportProfile);
            
            #line default
            #line hidden
            return;
            case 14:
            
            #line 61 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnMyDictionary);
            
            #line default
            #line hidden
            return;
            case 15:
            
            #line 62 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenProfileFolder);
            
            #line default
            #line hidden
            return;
            case 16:
            
            #line 63 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.StoreProtection_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 66 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DataPlotter_Click);
            
            #line default
            #line hidden
            return;
            case 18:
            
            #line 67 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DataCollation_Click);
            
            #line default
            #line hidden
            return;
            case 19:
            
            #line 68 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Statistics_Click);
            
            #line default
            #line hidden
            return;
            case 20:
            
            #line 69 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.PrintA4_Click);
            
            #line default
            #line hidden
            return;
            case 21:
            
            #line 72 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnShowAutoCopyHud);
            
            #line default
            #line hidden
            return;
            case 22:
            
            #line 73 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSetupLimits);
            
            #line default
            #line hidden
            return;
            case 23:
            
            #line 74 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ToastDurationBtn_Click);
            
            #line default
            #line hidden
            return;
            case 24:
            this.ProductionModeMenuItem = ((System.Windows.Controls.MenuItem)(target));
            
            #line 77 "..\..\..\MainWindow.xaml"
            this.ProductionModeMenuItem.Click += new System.Windows.RoutedEventHandler(this.OnProductionMode);
            
            #line default
            #line hidden
            return;
            case 25:
            
            #line 79 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnToggleCompactModeMenu);
            
            #line default
            #line hidden
            return;
            case 26:
            this.ThemeLightMenu = ((System.Windows.Controls.MenuItem)(target));
            
            #line 80 "..\..\..\MainWindow.xaml"
            this.ThemeLightMenu.Click += new System.Windows.RoutedEventHandler(this.ThemeLight_Click);
            
            #line default
            #line hidden
            return;
            case 27:
            this.ThemeDarkMenu = ((System.Windows.Controls.MenuItem)(target));
            
            #line 81 "..\..\..\MainWindow.xaml"
            this.ThemeDarkMenu.Click += new System.Windows.RoutedEventHandler(this.ThemeDark_Click);
            
            #line default
            #line hidden
            return;
            case 28:
            
            #line 86 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ShowNotifications_Click);
            
            #line default
            #line hidden
            return;
            case 29:
            
            #line 87 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommandPalette_Click);
            
            #line default
            #line hidden
            return;
            case 30:
            
            #line 90 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenUserGuide_Click);
            
            #line default
            #line hidden
            return;
            case 31:
            
            #line 91 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenShortcuts_Click);
            
            #line default
            #line hidden
            return;
            case 32:
            
            #line 94 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommandPalette_Click);
            
            #line default
            #line hidden
            return;
            case 33:
            
            #line 96 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.EnterPassCode_Click);
            
            #line default
            #line hidden
            return;
            case 34:
            
            #line 97 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAbout);
            
            #line default
            #line hidden
            return;
            case 35:
            this.RegistrationBand = ((System.Windows.Controls.Border)(target));
            return;
            case 36:
            this.RegistrationBanner = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 37:
            this.RootGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 38:
            this.LeftPaneColumn = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 39:
            this.LeftPanelStack = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 40:
            this.LeftPanelHeader = ((System.Windows.Controls.Grid)(target));
            return;
            case 41:
            this.LblControlPanel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 42:
            this.BtnShrinkLeft = ((System.Windows.Controls.Button)(target));
            
            #line 110 "..\..\..\MainWindow.xaml"
            this.BtnShrinkLeft.Click += new System.Windows.RoutedEventHandler(this.BtnShrinkLeft_Click);
            
            #line default
            #line hidden
            return;
            case 43:
            this.BtnSaveCbProxy = ((System.Windows.Controls.Button)(target));
            
            #line 115 "..\..\..\MainWindow.xaml"
            this.BtnSaveCbProxy.Click += new System.Windows.RoutedEventHandler(this.BtnSaveCbProxy_Click);
            
            #line default
            #line hidden
            return;
            case 44:
            this.SecMetadata = ((System.Windows.Controls.Expander)(target));
            return;
            case 45:
            this.SessionBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 137 "..\..\..\MainWindow.xaml"
            this.SessionBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnSessionSelectionChanged);
            
            #line default
            #line hidden
            
            #line 138 "..\..\..\MainWindow.xaml"
            this.SessionBox.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.SessionBox_PreviewKeyDown);
            
            #line default
            #line hidden
            
            #line 139 "..\..\..\MainWindow.xaml"
            this.SessionBox.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.SessionBox_LostKeyboardFocus);
            
            #line default
            #line hidden
            return;
            case 46:
            this.SessionDatePickerButton = ((System.Windows.Controls.Button)(target));
            
            #line 142 "..\..\..\MainWindow.xaml"
            this.SessionDatePickerButton.Click += new System.Windows.RoutedEventHandler(this.SessionDatePickerButton_Click);
            
            #line default
            #line hidden
            return;
            case 47:
            this.LockIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 48:
            this.ChangeSessionButton = ((System.Windows.Controls.Button)(target));
            
            #line 165 "..\..\..\MainWindow.xaml"
            this.ChangeSessionButton.Click += new System.Windows.RoutedEventHandler(this.OnChangeSessionClicked);
            
            #line default
            #line hidden
            return;
            case 49:
            this.SessionValidationIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 50:
            this.CategoryBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 51:
            this.AddCategoryButton = ((System.Windows.Controls.Button)(target));
            
            #line 192 "..\..\..\MainWindow.xaml"
            this.AddCategoryButton.Click += new System.Windows.RoutedEventHandler(this.AddCategoryButton_Click);
            
            #line default
            #line hidden
            return;
            case 52:
            this.RemoveCategoryButton = ((System.Windows.Controls.Button)(target));
            
            #line 195 "..\..\..\MainWindow.xaml"
            this.RemoveCategoryButton.Click += new System.Windows.RoutedEventHandler(this.RemoveCategoryButton_Click);
            
            #line default
            #line hidden
            return;
            case 53:
            this.CategoryValidationIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 54:
            this.TitleBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 55:
            this.TitleValidationIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 56:
            this.UpdateMetadataBtn = ((System.Windows.Controls.Button)(target));
            
            #line 210 "..\..\..\MainWindow.xaml"
            this.UpdateMetadataBtn.Click += new System.Windows.RoutedEventHandler(this.UpdateMetadataBtn_Click);
            
            #line default
            #line hidden
            return;
            case 57:
            this.ImportanceBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 58:
            this.CommentsBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 59:
            this.SummaryValidationIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 60:
            this.TagPreviewText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 61:
            this.ValidationActionsPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 62:
            this.ApplyFixesButton = ((System.Windows.Controls.Button)(target));
            
            #line 236 "..\..\..\MainWindow.xaml"
            this.ApplyFixesButton.Click += new System.Windows.RoutedEventHandler(this.ApplyFixesButton_Click);
            
            #line default
            #line hidden
            return;
            case 63:
            this.ValidationSummaryText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 64:
            this.ClearFieldsButton = ((System.Windows.Controls.Button)(target));
            
            #line 247 "..\..\..\MainWindow.xaml"
            this.ClearFieldsButton.Click += new System.Windows.RoutedEventHandler(this.ClearFieldsButton_Click);
            
            #line default
            #line hidden
            return;
            case 65:
            this.NewSessionPanelButton = ((System.Windows.Controls.Button)(target));
            
            #line 251 "..\..\..\MainWindow.xaml"
            this.NewSessionPanelButton.Click += new System.Windows.RoutedEventHandler(this.OnNewSession);
            
            #line default
            #line hidden
            return;
            case 66:
            this.StayOnTopButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 253 "..\..\..\MainWindow.xaml"
            this.StayOnTopButton.Checked += new System.Windows.RoutedEventHandler(this.StayOnTop_Checked);
            
            #line default
            #line hidden
            
            #line 253 "..\..\..\MainWindow.xaml"
            this.StayOnTopButton.Unchecked += new System.Windows.RoutedEventHandler(this.StayOnTop_Checked);
            
            #line default
            #line hidden
            return;
            case 67:
            this.SecModifyEntry = ((System.Windows.Controls.Expander)(target));
            return;
            case 68:
            this.CurrentEntryCard = ((System.Windows.Controls.Border)(target));
            return;
            case 69:
            this.SessionLbl = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 70:
            this.SessionReminder = ((System.Windows.Controls.TextBox)(target));
            return;
            case 71:
            this.CategoryLbl = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 72:
            this.CategoryReminder = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 73:
            this.TitleLbl = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 74:
            this.TitleReminder = ((System.Windows.Controls.TextBox)(target));
            
            #line 286 "..\..\..\MainWindow.xaml"
            this.TitleReminder.KeyDown += new System.Windows.Input.KeyEventHandler(this.TitleReminder_KeyDown);
            
            #line default
            #line hidden
            
            #line 289 "..\..\..\MainWindow.xaml"
            this.TitleReminder.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.TitleReminder_GotFocus);
            
            #line default
            #line hidden
            
            #line 291 "..\..\..\MainWindow.xaml"
            this.TitleReminder.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TitleReminder_PreviewMouseDown);
            
            #line default
            #line hidden
            return;
            case 75:
            this.TitleClearBtn = ((System.Windows.Controls.Button)(target));
            
            #line 302 "..\..\..\MainWindow.xaml"
            this.TitleClearBtn.Click += new System.Windows.RoutedEventHandler(this.TitleClearBtn_Click);
            
            #line default
            #line hidden
            return;
            case 76:
            this.SummaryLbl = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 77:
            this.SummaryReminder = ((System.Windows.Controls.TextBox)(target));
            
            #line 325 "..\..\..\MainWindow.xaml"
            this.SummaryReminder.KeyDown += new System.Windows.Input.KeyEventHandler(this.SummaryReminder_KeyDown);
            
            #line default
            #line hidden
            return;
            case 78:
            this.SummaryClearBtn = ((System.Windows.Controls.Button)(target));
            
            #line 340 "..\..\..\MainWindow.xaml"
            this.SummaryClearBtn.Click += new System.Windows.RoutedEventHandler(this.SummaryClearBtn_Click);
            
            #line default
            #line hidden
            return;
            case 79:
            this.EntriesConfirm = ((System.Windows.Controls.Button)(target));
            
            #line 350 "..\..\..\MainWindow.xaml"
            this.EntriesConfirm.Click += new System.Windows.RoutedEventHandler(this.EntriesConfirm_Click);
            
            #line default
            #line hidden
            return;
            case 80:
            this.SecSaveNav = ((System.Windows.Controls.Expander)(target));
            return;
            case 81:
            this.SaveButton = ((System.Windows.Controls.Button)(target));
            
            #line 365 "..\..\..\MainWindow.xaml"
            this.SaveButton.Click += new System.Windows.RoutedEventHandler(this.SaveButton_Click);
            
            #line default
            #line hidden
            return;
            case 82:
            this.SaveCounterLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 83:
            this.Lamp = ((System.Windows.Controls.Border)(target));
            return;
            case 84:
            this.RecallButton = ((System.Windows.Controls.Button)(target));
            
            #line 375 "..\..\..\MainWindow.xaml"
            this.RecallButton.Click += new System.Windows.RoutedEventHandler(this.RecallButton_Click);
            
            #line default
            #line hidden
            return;
            case 85:
            this.AutoSaveToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 389 "..\..\..\MainWindow.xaml"
            this.AutoSaveToggle.Checked += new System.Windows.RoutedEventHandler(this.AutoSaveToggle_Checked);
            
            #line default
            #line hidden
            
            #line 390 "..\..\..\MainWindow.xaml"
            this.AutoSaveToggle.Unchecked += new System.Windows.RoutedEventHandler(this.AutoSaveToggle_Unchecked);
            
            #line default
            #line hidden
            return;
            case 86:
            this.AllowDuplicates = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 87:
            this.SdBtn = ((System.Windows.Controls.Button)(target));
            
            #line 416 "..\..\..\MainWindow.xaml"
            this.SdBtn.Click += new System.Windows.RoutedEventHandler(this.SdBtn_Click);
            
            #line default
            #line hidden
            return;
            case 88:
            
            #line 429 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RecallPrev_Click);
            
            #line default
            #line hidden
            return;
            case 89:
            this.IndexLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 90:
            
            #line 444 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RecallNext_Click);
            
            #line default
            #line hidden
            return;
            case 91:
            this.SaveNoticeBar = ((System.Windows.Controls.Border)(target));
            return;
            case 92:
            this.SaveNoticeText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 93:
            this.SecPageSlot = ((System.Windows.Controls.Expander)(target));
            return;
            case 94:
            this.PageCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 477 "..\..\..\MainWindow.xaml"
            this.PageCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PageCombo_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 95:
            this.SlotCombo = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 96:
            this.AssignButton = ((System.Windows.Controls.Button)(target));
            
            #line 488 "..\..\..\MainWindow.xaml"
            this.AssignButton.Click += new System.Windows.RoutedEventHandler(this.AssignButton_Click);
            
            #line default
            #line hidden
            return;
            case 97:
            this.ClearSlotButton = ((System.Windows.Controls.Button)(target));
            
            #line 497 "..\..\..\MainWindow.xaml"
            this.ClearSlotButton.Click += new System.Windows.RoutedEventHandler(this.ClearSlotButton_Click);
            
            #line default
            #line hidden
            return;
            case 98:
            this.SecNumberFound = ((System.Windows.Controls.Expander)(target));
            return;
            case 99:
            this.UpBtn = ((System.Windows.Controls.Button)(target));
            
            #line 507 "..\..\..\MainWindow.xaml"
            this.UpBtn.Click += new System.Windows.RoutedEventHandler(this.UpBtn_Click);
            
            #line default
            #line hidden
            return;
            case 100:
            this.FoundLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 101:
            this.DownBtn = ((System.Windows.Controls.Button)(target));
            
            #line 510 "..\..\..\MainWindow.xaml"
            this.DownBtn.Click += new System.Windows.RoutedEventHandler(this.DownBtn_Click);
            
            #line default
            #line hidden
            return;
            case 102:
            this.SearchResultInfo = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 103:
            this.ShowCheckBox = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 104:
            this.SelectBtn = ((System.Windows.Controls.Button)(target));
            
            #line 521 "..\..\..\MainWindow.xaml"
            this.SelectBtn.Click += new System.Windows.RoutedEventHandler(this.Select_Click);
            
            #line default
            #line hidden
            return;
            case 105:
            this.SecSearch = ((System.Windows.Controls.Expander)(target));
            return;
            case 106:
            this.SearchScopeCombo = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 107:
            this.SearchScopeAllItem = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 108:
            this.FromDate = ((System.Windows.Controls.DatePicker)(target));
            return;
            case 109:
            this.FromTime = ((System.Windows.Controls.TextBox)(target));
            
            #line 555 "..\..\..\MainWindow.xaml"
            this.FromTime.GotFocus += new System.Windows.RoutedEventHandler(this.WatermarkClear);
            
            #line default
            #line hidden
            
            #line 555 "..\..\..\MainWindow.xaml"
            this.FromTime.LostFocus += new System.Windows.RoutedEventHandler(this.WatermarkRestore);
            
            #line default
            #line hidden
            return;
            case 110:
            this.ToDate = ((System.Windows.Controls.DatePicker)(target));
            return;
            case 111:
            this.ToTime = ((System.Windows.Controls.TextBox)(target));
            
            #line 562 "..\..\..\MainWindow.xaml"
            this.ToTime.GotFocus += new System.Windows.RoutedEventHandler(this.WatermarkClear);
            
            #line default
            #line hidden
            
            #line 562 "..\..\..\MainWindow.xaml"
            this.ToTime.LostFocus += new System.Windows.RoutedEventHandler(this.WatermarkRestore);
            
            #line default
            #line hidden
            return;
            case 112:
            this.FilterCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 566 "..\..\..\MainWindow.xaml"
            this.FilterCombo.KeyDown += new System.Windows.Input.KeyEventHandler(this.FilterCombo_KeyDown);
            
            #line default
            #line hidden
            
            #line 567 "..\..\..\MainWindow.xaml"
            this.FilterCombo.DropDownOpened += new System.EventHandler(this.FilterCombo_DropDownOpened);
            
            #line default
            #line hidden
            return;
            case 113:
            this.FilterBox = ((System.Windows.Controls.TextBox)(target));
            return;
            case 114:
            this.ChkSession = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 115:
            this.ChkTitle = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 116:
            this.ChkCategory = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 117:
            this.ChkSummary = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 118:
            this.ChkContent = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 119:
            this.ChkWholeWord = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 120:
            this.ChkRegex = ((System.Windows.Controls.CheckBox)(target));
            
            #line 577 "..\..\..\MainWindow.xaml"
            this.ChkRegex.Checked += new System.Windows.RoutedEventHandler(this.ChkRegex_Checked);
            
            #line default
            #line hidden
            return;
            case 121:
            this.ChkAndAcross = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 122:
            this.LocateBtn = ((System.Windows.Controls.Button)(target));
            
            #line 583 "..\..\..\MainWindow.xaml"
            this.LocateBtn.Click += new System.Windows.RoutedEventHandler(this.Locate_Click);
            
            #line default
            #line hidden
            return;
            case 123:
            this.ClearSearchBtn = ((System.Windows.Controls.Button)(target));
            
            #line 585 "..\..\..\MainWindow.xaml"
            this.ClearSearchBtn.Click += new System.Windows.RoutedEventHandler(this.ClearSearch_Click);
            
            #line default
            #line hidden
            return;
            case 124:
            this.GridHost = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            return;
            case 125:
            this.SlotColoursStrip = ((System.Windows.Controls.Border)(target));
            return;
            case 126:
            this.LegendHost = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 127:
            this.LegendPageCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 605 "..\..\..\MainWindow.xaml"
            this.LegendPageCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.LegendPageCombo_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 128:
            this.PsaNavRow = ((System.Windows.Controls.Grid)(target));
            return;
            case 129:
            this.AllMappingsCmb = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 131:
            this.AssignRecentBtn = ((System.Windows.Controls.Button)(target));
            
            #line 632 "..\..\..\MainWindow.xaml"
            this.AssignRecentBtn.Click += new System.Windows.RoutedEventHandler(this.AssignButton_Click);
            
            #line default
            #line hidden
            return;
            case 132:
            this.PageUpBtn = ((System.Windows.Controls.Button)(target));
            
            #line 643 "..\..\..\MainWindow.xaml"
            this.PageUpBtn.Click += new System.Windows.RoutedEventHandler(this.PageUp_Click);
            
            #line default
            #line hidden
            return;
            case 133:
            this.PageLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 134:
            this.PageDownBtn = ((System.Windows.Controls.Button)(target));
            
            #line 648 "..\..\..\MainWindow.xaml"
            this.PageDownBtn.Click += new System.Windows.RoutedEventHandler(this.PageDown_Click);
            
            #line default
            #line hidden
            return;
            case 135:
            this.RecentClicksCmb = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 137:
            this.ClearSlotNavButton = ((System.Windows.Controls.Button)(target));
            
            #line 655 "..\..\..\MainWindow.xaml"
            this.ClearSlotNavButton.Click += new System.Windows.RoutedEventHandler(this.ClearSlotButton_Click);
            
            #line default
            #line hidden
            return;
            case 138:
            this.DeckScroller = ((System.Windows.Controls.ScrollViewer)(target));
            
            #line 663 "..\..\..\MainWindow.xaml"
            this.DeckScroller.PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.DeckScroller_PreviewMouseWheel);
            
            #line default
            #line hidden
            return;
            case 139:
            this.CCItems = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 140:
            this.ViewFloatChip = ((System.Windows.Controls.Button)(target));
            
            #line 678 "..\..\..\MainWindow.xaml"
            this.ViewFloatChip.Click += new System.Windows.RoutedEventHandler(this.ViewFloatChip_Click);
            
            #line default
            #line hidden
            return;
            case 141:
            this.TitleChoiceHost = ((System.Windows.Controls.ContentControl)(target));
            return;
            case 142:
            this.CommandBarGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 143:
            this.CommandBarPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 144:
            this.OneDInspectorBtn = ((System.Windows.Controls.Button)(target));
            
            #line 697 "..\..\..\MainWindow.xaml"
            this.OneDInspectorBtn.Click += new System.Windows.RoutedEventHandler(this.OneDInspectorBtn_Click);
            
            #line default
            #line hidden
            return;
            case 145:
            this.FormatJumpCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 705 "..\..\..\MainWindow.xaml"
            this.FormatJumpCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.FormatJumpCombo_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 706 "..\..\..\MainWindow.xaml"
            this.FormatJumpCombo.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.FormatJumpCombo_PreviewMouseUp);
            
            #line default
            #line hidden
            return;
            case 146:
            this.LatestFormatBtn = ((System.Windows.Controls.Button)(target));
            
            #line 723 "..\..\..\MainWindow.xaml"
            this.LatestFormatBtn.Click += new System.Windows.RoutedEventHandler(this.LatestFormatBtn_Click);
            
            #line default
            #line hidden
            return;
            case 147:
            this.FreezeBtn = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 148:
            this.DeleteBtn = ((System.Windows.Controls.Button)(target));
            
            #line 737 "..\..\..\MainWindow.xaml"
            this.DeleteBtn.Click += new System.Windows.RoutedEventHandler(this.DeleteBtn_Click);
            
            #line default
            #line hidden
            return;
            case 149:
            this.InsertBtn = ((System.Windows.Controls.Button)(target));
            
            #line 742 "..\..\..\MainWindow.xaml"
            this.InsertBtn.Click += new System.Windows.RoutedEventHandler(this.InsertBtn_Click);
            
            #line default
            #line hidden
            return;
            case 150:
            this.SwapIndex1 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 151:
            this.SwapBtn = ((System.Windows.Controls.Button)(target));
            
            #line 747 "..\..\..\MainWindow.xaml"
            this.SwapBtn.Click += new System.Windows.RoutedEventHandler(this.SwapBtn_Click);
            
            #line default
            #line hidden
            return;
            case 152:
            this.SwapIndex2 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 153:
            this.CopyBtn = ((System.Windows.Controls.Button)(target));
            
            #line 752 "..\..\..\MainWindow.xaml"
            this.CopyBtn.Click += new System.Windows.RoutedEventHandler(this.CopyBtn_Click);
            
            #line default
            #line hidden
            return;
            case 154:
            this.ApplyBtn = ((System.Windows.Controls.Button)(target));
            
            #line 758 "..\..\..\MainWindow.xaml"
            this.ApplyBtn.Click += new System.Windows.RoutedEventHandler(this.ApplyEditsToClip);
            
            #line default
            #line hidden
            return;
            case 155:
            this.CommitOnLeaveModeCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 764 "..\..\..\MainWindow.xaml"
            this.CommitOnLeaveModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CommitOnLeaveModeCombo_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 156:
            this.FreshBtn = ((System.Windows.Controls.Button)(target));
            
            #line 766 "..\..\..\MainWindow.xaml"
            this.FreshBtn.Click += new System.Windows.RoutedEventHandler(this.FreshBtn_Click);
            
            #line default
            #line hidden
            return;
            case 157:
            this.CleanupBtn = ((System.Windows.Controls.Button)(target));
            
            #line 767 "..\..\..\MainWindow.xaml"
            this.CleanupBtn.Click += new System.Windows.RoutedEventHandler(this.CleanupButton_Click);
            
            #line default
            #line hidden
            return;
            case 158:
            this.DelSessionBtn = ((System.Windows.Controls.Button)(target));
            
            #line 768 "..\..\..\MainWindow.xaml"
            this.DelSessionBtn.Click += new System.Windows.RoutedEventHandler(this.DelSessionBtn_Click);
            
            #line default
            #line hidden
            return;
            case 159:
            this.ViewCmdBtn = ((System.Windows.Controls.Button)(target));
            
            #line 769 "..\..\..\MainWindow.xaml"
            this.ViewCmdBtn.Click += new System.Windows.RoutedEventHandler(this.ViewCmdBtn_Click);
            
            #line default
            #line hidden
            return;
            case 160:
            this.CommentsDisplay = ((System.Windows.Controls.TextBox)(target));
            return;
            case 161:
            this.ExtFuncCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 782 "..\..\..\MainWindow.xaml"
            this.ExtFuncCombo.DropDownOpened += new System.EventHandler(this.ExtFuncCombo_DropDownOpened);
            
            #line default
            #line hidden
            return;
            case 162:
            this.RunFuncBtn = ((System.Windows.Controls.Button)(target));
            
            #line 788 "..\..\..\MainWindow.xaml"
            this.RunFuncBtn.Click += new System.Windows.RoutedEventHandler(this.RunFuncBtn_Click);
            
            #line default
            #line hidden
            return;
            case 163:
            this.StatusStrip = ((System.Windows.Controls.TextBox)(target));
            return;
            case 164:
            this.ViewToggleBtn = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 813 "..\..\..\MainWindow.xaml"
            this.ViewToggleBtn.Checked += new System.Windows.RoutedEventHandler(this.ViewToggleBtn_Checked);
            
            #line default
            #line hidden
            
            #line 814 "..\..\..\MainWindow.xaml"
            this.ViewToggleBtn.Unchecked += new System.Windows.RoutedEventHandler(this.ViewToggleBtn_Unchecked);
            
            #line default
            #line hidden
            return;
            case 165:
            this.LogToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 818 "..\..\..\MainWindow.xaml"
            this.LogToggle.Checked += new System.Windows.RoutedEventHandler(this.LogToggle_Checked);
            
            #line default
            #line hidden
            
            #line 818 "..\..\..\MainWindow.xaml"
            this.LogToggle.Unchecked += new System.Windows.RoutedEventHandler(this.LogToggle_Unchecked);
            
            #line default
            #line hidden
            return;
            case 166:
            this.DeleteLogBtn = ((System.Windows.Controls.Button)(target));
            
            #line 824 "..\..\..\MainWindow.xaml"
            this.DeleteLogBtn.Click += new System.Windows.RoutedEventHandler(this.DeleteLogBtn_Click);
            
            #line default
            #line hidden
            return;
            case 167:
            this.TooltipToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 832 "..\..\..\MainWindow.xaml"
            this.TooltipToggle.Checked += new System.Windows.RoutedEventHandler(this.TooltipToggle_Checked);
            
            #line default
            #line hidden
            
            #line 833 "..\..\..\MainWindow.xaml"
            this.TooltipToggle.Unchecked += new System.Windows.RoutedEventHandler(this.TooltipToggle_Unchecked);
            
            #line default
            #line hidden
            return;
            case 168:
            this.OpenModeToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 841 "..\..\..\MainWindow.xaml"
            this.OpenModeToggle.Checked += new System.Windows.RoutedEventHandler(this.OpenModeToggle_Checked);
            
            #line default
            #line hidden
            
            #line 842 "..\..\..\MainWindow.xaml"
            this.OpenModeToggle.Unchecked += new System.Windows.RoutedEventHandler(this.OpenModeToggle_Unchecked);
            
            #line default
            #line hidden
            return;
            case 169:
            this.CloseOnSwitchCheck = ((System.Windows.Controls.CheckBox)(target));
            
            #line 857 "..\..\..\MainWindow.xaml"
            this.CloseOnSwitchCheck.Checked += new System.Windows.RoutedEventHandler(this.CloseOnSwitchCheck_Changed);
            
            #line default
            #line hidden
            
            #line 857 "..\..\..\MainWindow.xaml"
            this.CloseOnSwitchCheck.Unchecked += new System.Windows.RoutedEventHandler(this.CloseOnSwitchCheck_Changed);
            
            #line default
            #line hidden
            return;
            case 170:
            this.ToastPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 171:
            this.ToastTextBlock = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 172:
            this.SessionDatePickerPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 173:
            this.SessionDatePicker = ((System.Windows.Controls.Calendar)(target));
            
            #line 1014 "..\..\..\MainWindow.xaml"
            this.SessionDatePicker.SelectedDatesChanged += new System.EventHandler<System.Windows.Controls.SelectionChangedEventArgs>(this.SessionDatePicker_SelectedDatesChanged);
            
            #line default
            #line hidden
            return;
            case 174:
            this.BusyOverlay = ((System.Windows.Controls.Border)(target));
            return;
            case 175:
            this.BusyText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 176:
            this.BusyProgress = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 177:
            this.BusyProgressText = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
        
        #line default
        #line hidden
        #pragma warning restore 1591
    }
}
