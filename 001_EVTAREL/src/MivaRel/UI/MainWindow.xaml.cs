/*
 * Main window logic for a WPF tool that opens a texture dictionary (.ytd), lists its textures,
 * exports a texture to DDS, patches compatible DDS files into the in-memory resource, and saves
 * the result to a new file. A second panel builds a new .ytd from a list of DDS files and a
 * template. On load, a license check against a web API runs first; the command-line file is opened
 * and the update button notified only if the window is still open afterwards. The loaded Resource8
 * in _resource is the shared state: LoadYtd fills it and the _textures rows, the replace handlers
 * write into it, and CreateYtdButton_Click saves it. UI text switches between French and English
 * through _lang, and most handlers refresh labels, button states and previews after each change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using EVTAREL.Updates;
using RageLib.Resources.Common;
using RageLib.Resources.RDR2;
using RageLib.Resources.RDR2.Resources.Common;
using Path = System.IO.Path;

namespace MivaRel.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cursor read from the application's packed resources. It stays null if loading failed,
        /// and ApplyCursorToButtons then returns at once, so the default cursors remain.
        /// </summary>
        private Cursor? _appCursor;
        /// <summary>
        /// Image currently shown in the main preview, kept so the double-click handler can open the
        /// same image enlarged. It is null when nothing is selected, and that handler then does
        /// nothing.
        /// </summary>
        private BitmapSource? _currentPreviewImageSource;
        /// <summary>
        /// Re-entry guard for OpenPreviewWindow(BitmapSource). It is true while its modal window is
        /// open, so a click event handled during ShowDialog can't open a second preview window on
        /// top.
        /// </summary>
        private bool _previewWindowOpening;
        /// <summary>
        /// Current UI language code. Every check compares it with "fr", so any other value produces
        /// English text.
        /// </summary>
        private string _lang = "fr";
        /// <summary>
        /// The loaded texture dictionary, or null when no file is open. Export, replace and save
        /// all check it first and show a message when it is null.
        /// </summary>
        private Resource8? _resource;
        /// <summary>
        /// Path of the loaded file, empty when none. GetDefaultOutputName builds the suggested save
        /// name from it.
        /// </summary>
        private string _ytdPath = "";
        /// <summary>
        /// Save target. LoadYtd sets it to &lt;name&gt;_REBUILT.ytd beside the source, the output
        /// chooser overwrites it, and closing clears it.
        /// </summary>
        private string _outputPath = "";
        /// <summary>
        /// One row per texture of the loaded file. TexturesGrid and BuildGrid both bind this same
        /// collection, so a status change on a row appears in both grids once they are refreshed.
        /// </summary>
        private readonly ObservableCollection<TextureRow> _textures = new();
        /// <summary>
        /// Rows of the creation panel, one per DDS to pack. The remove handler refuses to delete
        /// the last row, so after setup the list keeps at least one row.
        /// </summary>
        private readonly ObservableCollection<CreateDdsRow> _createDdsRows = new();
        /// <summary>
        /// Source of the index used for default texture names. It only grows, except when
        /// SetupCreateDdsRows resets it to 1. Example: add rows 1, 2 and 3, remove the second, then
        /// add one more: the new row gets index 4 and the default name &lt;ytd&gt;_tex4, yet it is
        /// displayed as row 3 after relabelling.
        /// </summary>
        private int _createDdsNextIndex = 1;
        /// <summary>
        /// Label built in code for the bottom bar. It is kept so SetActiveLanguage can retranslate
        /// it, and it is null until MergeBuildActionsIntoModificationPanel has run.
        /// </summary>
        private TextBlock? _finalYtdNameLabel;

        /// <summary>
        /// Base address for all license calls. PostLicenseAsync concatenates it with endpoint paths
        /// that start with a slash.
        /// </summary>
        private const string LicenseApiBaseUrl = "https://license-api.example";
        /// <summary>
        /// A single client shared by every license request, with a 15-second timeout. A timeout
        /// surfaces as an exception, which PostLicenseAsync turns into a network_error result.
        /// </summary>
        private static readonly HttpClient LicenseHttp = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        public MainWindow()
        {
            InitializeComponent();
            // The update button stays disabled until the startup sequence in the Loaded handler
            // has finished.
            UpdateCenterButton.IsEnabled = false;
            // Startup runs in order: the license gate, then the command-line .ytd, then the update
            // button notification.
            Loaded += async (_, __) =>
            {
                await RunLicenseGateAsync();
                // RunLicenseGateAsync calls Close when the user quits activation. These checks
                // then stop the rest of the sequence from running on a closed window.
                if (!IsLoaded || !IsVisible) return;
                await LoadStartupYtdArgumentAsync();
                if (IsLoaded && IsVisible) await UpdateCenterButton.NotifyStartupReadyAsync();
            };
            // Writes per-user file-association keys on every start. Registry errors are caught
            // inside and ignored.
            RegisterYtdFileAssociation();
            // PreviewMouseDown is a tunneling event, so the click effect still appears when a
            // child control handles the mouse press itself.
            PreviewMouseDown += (_, e) =>
            {
                SpawnCursorClickFx(e.GetPosition(this));
            };
            ApplyCustomCursor();
            // The creation rows are bound in code. SetupCreateDdsRows later rebinds the same
            // collection.
            CreateDdsRowsList.ItemsSource = _createDdsRows;
            // The sizes this call gives the output controls are overridden by
            // ApplyModificationVisualLayout, which runs right after it and again on every
            // textures-tab display and language change.
            MergeBuildActionsIntoModificationPanel();
            ApplyModificationVisualLayout();
            // TexturesGrid and BuildGrid share _textures, so both views show the same row objects.
            TexturesGrid.ItemsSource = _textures;
            BuildGrid.ItemsSource = _textures;
            ShowTexturesTab();
            // No file is loaded yet, so this shows the empty panel and hides the grid.
            UpdateEmptyState();
            // Applies the stored language. SetActiveLanguage also reapplies the layout, the top
            // button styles and the creation panel text.
            SetActiveLanguage(EvtarelLanguagePreference.Load());
            // Gives the creation panel its first default row, named <ytd>_ab.
            SetupCreateDdsRows();
            RefreshCreateDds2Visibility();
            RefreshCreateDds2Visibility();
            RefreshCreateDds2Visibility();
            // With no selection and no pending rows, both replace buttons start disabled.
            RefreshReplaceButtonsState();
        }

        /// <summary>
        /// Collapses any of the listed overlays that the XAML defines. FindName returns null for
        /// names that aren't in the name scope, so undefined ones are skipped.
        /// </summary>
        private void HideStartupOverlays()
        {
            string[] names =
            {
                "StartupIntroOverlay",
                "IntroOverlay",
                "SplashOverlay"
            };

            foreach (var name in names)
            {
                // The pattern match filters out both a null result and a named object that is not
                // a UIElement.
                if (FindName(name) is UIElement element)
                    element.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hides the separate build tab and moves the output name box, the output chooser and the
        /// save button into a new bordered bar at row 3 of TexturesPanel. Each element is detached
        /// from its XAML parent first, because WPF throws when an element that already has a parent
        /// is added to another one.
        /// </summary>
        private void MergeBuildActionsIntoModificationPanel()
        {
            BuildTabButton.Visibility = Visibility.Collapsed;
            BuildPanel.Visibility = Visibility.Collapsed;

            // These must be detached before the Children.Add calls below, or those calls would
            // throw.
            DetachUiElement(OutputYtdTextBox);
            DetachUiElement(ChooseOutputButton);
            DetachUiElement(CreateYtdButton);

            // Adds one row when fewer than four exist, so that row index 3 is available for the
            // bar.
            if (TexturesPanel.RowDefinitions.Count < 4)
            {
                TexturesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var bottomPanel = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 2, 6, 23)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 58, 138)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 10, 0, 0)
            };

            // Column layout of the bar: label sized to content, text box taking the remaining
            // width, then two buttons sized to content.
            var bottomGrid = new Grid();
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var finalLabel = new TextBlock
            {
                Text = _lang == "fr" ? "Nom final YTD" : "Final YTD name",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                FontSize = 14,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Kept in a field so that a later language change updates this label, which does not
            // exist in the XAML.
            _finalYtdNameLabel = finalLabel;

            OutputYtdTextBox.Height = 36;
            OutputYtdTextBox.Margin = new Thickness(0, 0, 10, 0);

            ChooseOutputButton.Content = _lang == "fr" ? "Choisir nom" : "Choose name";
            ChooseOutputButton.Width = 160;
            ChooseOutputButton.Height = 36;
            ChooseOutputButton.Margin = new Thickness(0, 0, 10, 0);

            CreateYtdButton.Content = _lang == "fr" ? "Créer le YTD" : "Create YTD";
            CreateYtdButton.Width = 210;
            CreateYtdButton.Height = 42;
            CreateYtdButton.MinHeight = 42;
            CreateYtdButton.MaxHeight = 42;
            CreateYtdButton.Margin = new Thickness(0);
            CreateYtdButton.FontSize = 17;
            CreateYtdButton.HorizontalAlignment = HorizontalAlignment.Right;

            Grid.SetColumn(finalLabel, 0);
            Grid.SetColumn(OutputYtdTextBox, 1);
            Grid.SetColumn(ChooseOutputButton, 2);
            Grid.SetColumn(CreateYtdButton, 3);

            bottomGrid.Children.Add(finalLabel);
            bottomGrid.Children.Add(OutputYtdTextBox);
            bottomGrid.Children.Add(ChooseOutputButton);
            bottomGrid.Children.Add(CreateYtdButton);

            bottomPanel.Child = bottomGrid;

            // Places the bar in the fourth row of the textures panel, below the existing content.
            Grid.SetRow(bottomPanel, 3);
            TexturesPanel.Children.Add(bottomPanel);
        }

        /// <summary>
        /// Removes an element from its current parent, whichever of three kinds it is: a panel's
        /// Children, a decorator's single Child, or a content control's Content. Any other parent
        /// type is left unchanged.
        /// </summary>
        private void DetachUiElement(FrameworkElement element)
        {
            if (element.Parent is Panel panel)
            {
                panel.Children.Remove(element);
                return;
            }

            if (element.Parent is Decorator decorator)
            {
                decorator.Child = null;
                return;
            }

            if (element.Parent is ContentControl control)
            {
                control.Content = null;
            }
        }

        /// <summary>
        /// Applies fixed sizes, brushes, preview box sizes and a few localized headers for the
        /// modification panel. Because it runs on each textures-tab display and after each language
        /// change, its values win over earlier ones. For example, CreateYtdButton ends up 52 high
        /// and stretched, not the 42 high, right-aligned layout set during the merge.
        /// </summary>
        private void ApplyModificationVisualLayout()
        {
            var blueBrush = new SolidColorBrush(Color.FromRgb(30, 64, 175));       // bleu BUILD propre
            var darkBrush = new SolidColorBrush(Color.FromArgb(230, 15, 23, 42));
            var orangeBrush = new SolidColorBrush(Color.FromRgb(234, 88, 12));     // orange modif
            var orangeBorder = new SolidColorBrush(Color.FromArgb(230, 67, 20, 7));

            // All main action buttons get a fixed height of 42, so the bars line up whatever their
            // text length in either language.
            OpenYtdButton.Width = 170;
            OpenYtdButton.Height = 42;
            CloseYtdButton.Width = 170;
            CloseYtdButton.Height = 42;
            OpenYtdEmptyButton.Width = 190;
            OpenYtdEmptyButton.Height = 42;
            ExportDdsButton.Width = 170;
            ExportDdsButton.Height = 42;
            ChooseDdsButton.Width = 170;
            ChooseDdsButton.Height = 42;
            ReplaceSelectionButton.Width = 180;
            ReplaceSelectionButton.Height = 42;
            ReplaceAllButton.Width = 170;
            ReplaceAllButton.Height = 42;
            ChooseOutputButton.Width = 170;
            ChooseOutputButton.Height = 42;
            CreateYtdButton.Height = 52;
            CreateYtdButton.MinHeight = 52;
            CreateYtdButton.MaxHeight = 52;
            CreateYtdButton.FontSize = 18;
            CreateYtdButton.HorizontalAlignment = HorizontalAlignment.Stretch;

            OpenYtdButton.Background = blueBrush;
            OpenYtdButton.BorderBrush = blueBrush;
            CloseYtdButton.Background = blueBrush;
            CloseYtdButton.BorderBrush = blueBrush;
            OpenYtdEmptyButton.Background = blueBrush;
            OpenYtdEmptyButton.BorderBrush = blueBrush;

            ExportDdsButton.Background = darkBrush;
            ExportDdsButton.BorderBrush = blueBrush;
            ChooseDdsButton.Background = orangeBorder;
            ChooseDdsButton.BorderBrush = orangeBrush;
            ReplaceSelectionButton.Background = orangeBorder;
            ReplaceSelectionButton.BorderBrush = orangeBrush;
            ReplaceAllButton.Background = orangeBorder;
            ReplaceAllButton.BorderBrush = orangeBrush;

            ChooseOutputButton.Background = darkBrush;
            ChooseOutputButton.BorderBrush = blueBrush;
            CreateYtdButton.Background = orangeBrush;
            CreateYtdButton.BorderBrush = orangeBrush;

            // This method is called at the end of SetActiveLanguage, so these headers replace some
            // of the headers set there. For example, the type column reads "Type" rather than "DDS
            // Type".
            CloseYtdButton.Content = _lang == "fr" ? "Fermer YTD" : "Close YTD";
            if (TextureNameColumn != null) TextureNameColumn.Header = _lang == "fr" ? "Nom" : "Name";
            if (TextureSizeColumn != null) TextureSizeColumn.Header = _lang == "fr" ? "Taille" : "Size";
            if (TextureDdsTypeColumn != null) TextureDdsTypeColumn.Header = _lang == "fr" ? "Type" : "Type";
            if (TextureMipsColumn != null) TextureMipsColumn.Visibility = Visibility.Collapsed;
            if (TextureSelectedDdsColumn != null)
                TextureSelectedDdsColumn.Header = _lang == "fr" ? "DDS choisi" : "Chosen DDS";

            // Looked up by name and null-checked, so the styling applies only when the markup
            // defines ReplacementGrid.
            var replacementGridExisting = FindName("ReplacementGrid") as DataGrid;
            if (replacementGridExisting != null)
            {
                replacementGridExisting.Background = new SolidColorBrush(Color.FromArgb(70, 67, 20, 7));
                replacementGridExisting.BorderBrush = orangeBrush;
                replacementGridExisting.BorderThickness = new Thickness(1.5);
                replacementGridExisting.RowHeight = 58;
            }

            var texturesGridExisting = FindName("TexturesGrid") as DataGrid;
            if (texturesGridExisting != null)
            {
                texturesGridExisting.RowHeight = 58;
            }

            // Remet l'image principale centrée
            LargePreviewBorder.Width = 310;
            // Equal width, MinWidth and MaxWidth fix the preview box at 310 whatever the window
            // size.
            LargePreviewBorder.MinWidth = 310;
            LargePreviewBorder.MaxWidth = 310;
            LargePreviewBorder.MinHeight = 270;
            LargePreviewBorder.Padding = new Thickness(12);

            // The inner frame gets a fixed 270 by 190 area centered in the box, which
            // SetMainPreviewImage's 240 by 160 image cap fits inside.
            if (FindName("LargePreviewFrameBorder") is Border innerPreviewFrame)
            {
                innerPreviewFrame.Width = 270;
                innerPreviewFrame.Height = 190;
                innerPreviewFrame.HorizontalAlignment = HorizontalAlignment.Center;
                innerPreviewFrame.VerticalAlignment = VerticalAlignment.Center;
            }

            // Preview title and hint follow the current language every time the layout is
            // reapplied.
            LargePreviewTitleText.Text = _lang == "fr" ? "Aperçu" : "Preview";
            LargePreviewHintText.Text = _lang == "fr" ? "Double-clic pour agrandir" : "Double-click to enlarge";
        }

        /// <summary>
        /// Shows the textures panel and hides the other two. It also raises the textures panel's
        /// Z-index above them so it is drawn on top, then restyles the top buttons and reapplies
        /// the layout.
        /// </summary>
        private void ShowTexturesTab()
        {
            TexturesPanel.Visibility = Visibility.Visible;
            CreatePanel.Visibility = Visibility.Collapsed;
            BuildPanel.Visibility = Visibility.Collapsed;
            // Z-index 3 against 1 for the other panels keeps this panel in front in case another
            // panel is also visible.
            Panel.SetZIndex(TexturesPanel, 3);
            Panel.SetZIndex(CreatePanel, 1);
            Panel.SetZIndex(BuildPanel, 1);
            RefreshTopButtonsStyle();
            ApplyModificationVisualLayout();
        }

        private void ShowBuildTab()
        {
            // Ancien onglet BUILD fusionné dans TEXTURE avec la même barre bleue/orange.
            ShowTexturesTab();
        }

        /// <summary>
        /// The build tab button leads to the textures tab, where the build actions now live.
        /// </summary>
        private void BuildTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowTexturesTab();
        }

        /// <summary>
        /// Syncs the selected-texture label, the main preview and the DDS side panel with
        /// TexturesGrid's current selection. With no selection it shows the placeholder text and
        /// clears both images.
        /// </summary>
        private void RefreshSelectedTextureInfo()
        {
            if (TexturesGrid.SelectedItem is not TextureRow row)
            {
                if (SelectedTextureTextBlock != null)
                    SelectedTextureTextBlock.Text = _lang == "fr" ? "Aucune texture sélectionnée." : "No texture selected.";
                SetMainPreviewImage(null);
                RefreshReplacementPreviewPanel(null);
                return;
            }

            if (SelectedTextureTextBlock != null)
                SelectedTextureTextBlock.Text = row.Name;

            SetMainPreviewImage(row.PreviewImage);
            RefreshReplacementPreviewPanel(row);
        }

        /// <summary>
        /// Single entry point for the main preview. It stores the image for the double-click
        /// handler and reapplies uniform scaling, centering and a 240 by 160 cap. Example: a
        /// 1024x512 texture keeps its 2:1 ratio and fits as 240x120.
        /// </summary>
        private void SetMainPreviewImage(BitmapSource? image)
        {
            _currentPreviewImageSource = image;

            if (SelectedPreviewImage != null)
            {
                // A null image clears the preview, which is how a selection is cleared.
                SelectedPreviewImage.Source = image;

                // Centre l'image réelle selon ses dimensions
                SelectedPreviewImage.Stretch = Stretch.Uniform;
                SelectedPreviewImage.HorizontalAlignment = HorizontalAlignment.Center;
                SelectedPreviewImage.VerticalAlignment = VerticalAlignment.Center;
                SelectedPreviewImage.MaxWidth = 240;
                SelectedPreviewImage.MaxHeight = 160;
            }
        }

        /// <summary>
        /// Only a double-click with an image present opens the enlarged window; single clicks do
        /// nothing here.
        /// </summary>
        private void CurrentPreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount < 2) return;
            if (_currentPreviewImageSource == null) return;
            OpenPreviewWindow(_currentPreviewImageSource);
        }

        private void OriginalPreviewImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the tunneling event handled stops further routing of the press, so this
            // handler sets the grid selection itself just below.
            e.Handled = true;

            if (sender is not FrameworkElement fe || fe.DataContext is not TextureRow row)
                return;

            TexturesGrid.SelectedItem = row;
            SetMainPreviewImage(row.PreviewImage);
            RefreshReplacementPreviewPanel(row);

            // A double-click also opens the original image in the enlarged window, but only when
            // the row has a preview.
            if (e.ClickCount >= 2 && row.PreviewImage != null)
                OpenPreviewWindow(row.PreviewImage);

            SetStatus(_lang == "fr"
                ? "Statut : aperçu original affiché."
                : "Status: original preview displayed.");
        }

        /// <summary>
        /// Same flow as the original-image cell, but it shows the replacement DDS image. If the row
        /// has none, the current preview stays and only the status line changes.
        /// </summary>
        private void DdsPreviewCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (sender is not FrameworkElement fe || fe.DataContext is not TextureRow row)
                return;

            TexturesGrid.SelectedItem = row;

            // The replacement preview is missing either because no DDS was chosen or because the
            // last choice failed its checks.
            if (row.ReplacementPreviewImage == null)
            {
                SetStatus(_lang == "fr"
                    ? "Statut : aucun aperçu DDS disponible pour cette texture."
                    : "Status: no DDS preview available for this texture.");
                return;
            }

            SetMainPreviewImage(row.ReplacementPreviewImage);
            RefreshReplacementPreviewPanel(row);

            if (e.ClickCount >= 2)
                OpenPreviewWindow(row.ReplacementPreviewImage);

            SetStatus(_lang == "fr"
                ? "Statut : aperçu DDS choisi affiché."
                : "Status: selected DDS preview displayed.");
        }

        /// <summary>
        /// Shows the replacement image when one exists and otherwise falls back to the original.
        /// Only the replacement opens the enlarged window on a double-click.
        /// </summary>
        private void ReplacementPreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not TextureRow row) return;

            TexturesGrid.SelectedItem = row;

            if (row.ReplacementPreviewImage != null)
            {
                SetMainPreviewImage(row.ReplacementPreviewImage);
                if (e.ClickCount >= 2) OpenPreviewWindow(row.ReplacementPreviewImage);
            }
            else
            {
                SetMainPreviewImage(row.PreviewImage);
            }
        }

        /// <summary>
        /// Side panel for the chosen DDS. The panel is found by name and skipped if any of its
        /// three parts is missing from the markup.
        /// </summary>
        private void RefreshReplacementPreviewPanel(TextureRow? row)
        {
            var panel = FindName("SelectedDdsPreviewPanel") as StackPanel;
            var image = FindName("SelectedDdsPreviewImage") as Image;
            var text = FindName("SelectedDdsPreviewNameTextBlock") as TextBlock;

            if (panel == null || image == null || text == null) return;

            // The panel needs both a chosen path and a decoded preview. After a failed DDS choice
            // the path is set but the preview is null, so the panel hides.
            if (row == null || row.ReplacementPreviewImage == null || string.IsNullOrWhiteSpace(row.SelectedDdsPath))
            {
                panel.Visibility = Visibility.Collapsed;
                image.Source = null;
                text.Text = "-";
                return;
            }

            panel.Visibility = Visibility.Visible;
            image.Source = row.ReplacementPreviewImage;
            text.Text = row.SelectedDdsName;
        }

        /// <summary>
        /// A new selection changes which row the replace-selection button would act on, so the
        /// button state is recomputed along with the preview.
        /// </summary>
        private void TexturesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSelectedTextureInfo();
            RefreshReplaceButtonsState();
        }

        private void RemoveCreateDds2Button_Click(object sender, RoutedEventArgs e)
        {
            RefreshCreateDds2Visibility();
        }

        private void AddCreateDdsRowInternal()
        {
            // Post-increment: the row takes the current counter value, then the counter moves on
            // for the next row.
            var index = _createDdsNextIndex++;

            // The typed YTD name is trimmed and stripped of folder and extension, so "tattoo.ytd"
            // gives the base "tattoo". A blank name falls back to mon_tattoo.
            var baseName = System.IO.Path.GetFileNameWithoutExtension(CreateYtdNameTextBox.Text.Trim());
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "mon_tattoo";

            // Noms par défaut des textures créées :
            //   - DDS 1 : <ytd>_ab
            //   - DDS 2 : <ytd>_ma
            //   - DDS N (N >= 3) : <ytd>_texN
            var defaultTextureName = index switch
            {
                1 => baseName + "_ab",
                2 => baseName + "_ma",
                _ => baseName + "_tex" + index.ToString()
            };

            // The index stored here is only used until the relabel below overwrites it with the
            // row's position.
            _createDdsRows.Add(new CreateDdsRow
            {
                Index = index,
                TextureName = defaultTextureName
            });

            // Relabels every row, so labels follow list position and not the counter used for the
            // default name.
            RefreshCreateDdsRowLabels();
        }

        /// <summary>
        /// Renumbers Index from 1 in list order and rebuilds both labels in the current language.
        /// It runs after every add, remove and language change, so "DDS 2" always means the second
        /// visible row.
        /// </summary>
        private void RefreshCreateDdsRowLabels()
        {
            for (int i = 0; i < _createDdsRows.Count; i++)
            {
                _createDdsRows[i].Index = i + 1;
                _createDdsRows[i].TextureLabel = _lang == "fr"
                    ? $"Nom texture {i + 1}"
                    : $"Texture name {i + 1}";
                _createDdsRows[i].DdsLabel = $"DDS {i + 1}";
            }
        }

        /// <summary>
        /// Each click appends a row with the next default name; existing rows keep their names and
        /// files.
        /// </summary>
        private void AddCreateDdsButton_Click(object sender, RoutedEventArgs e)
        {
            AddCreateDdsRowInternal();
            SetStatus(T("Statut : ligne DDS ajoutée.", "Status: DDS row added."));
        }

        /// <summary>
        /// Removes the clicked row, found through the button's DataContext.
        /// </summary>
        private void RemoveCreateDdsRowButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not CreateDdsRow row)
                return;

            // Refuses to remove the last row, so the panel always keeps one row to fill.
            if (_createDdsRows.Count <= 1)
            {
                ShowInfo(_lang == "fr"
                    ? "Garde au moins 1 DDS."
                    : "Keep at least 1 DDS.");
                return;
            }

            // Removing and then relabelling shifts later rows up. For example, removing the second
            // of three rows turns the old third row into DDS 2.
            _createDdsRows.Remove(row);
            RefreshCreateDdsRowLabels();
            SetStatus(_lang == "fr"
                ? "Statut : ligne DDS supprimée."
                : "Status: DDS row removed.");
        }

        /// <summary>
        /// Picks a DDS for one row and rejects it when another row already uses the same file name
        /// or would produce the same texture name.
        /// </summary>
        private void ChooseCreateDdsRowButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not CreateDdsRow row)
                return;

            var path = PickCreateDdsFile();
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Refus des doublons : un DDS portant le même nom de fichier, ou un nom
            // de texture déjà utilisé par une autre ligne, n'est pas importé.
            var newFileName = ResolveDdsImportName(path);
            // The name this row would get with the new file: the typed name, or the file name when
            // the box is blank. Example: a blank box with C:\a\Skin.dds gives Skin.
            var newTextureName = ResolveCreateTextureName(row.TextureName, path);

            // The row is compared only with the other rows, so choosing a new file for the same
            // row is not reported as a duplicate of itself.
            foreach (var other in _createDdsRows)
            {
                if (ReferenceEquals(other, row))
                    continue;

                // Only rows that already have a file are compared. Names are compared without
                // folder or extension and ignoring case, so skin.dds from two different folders
                // counts as a duplicate.
                if (!string.IsNullOrWhiteSpace(other.DdsPath) &&
                    string.Equals(ResolveDdsImportName(other.DdsPath), newFileName, StringComparison.OrdinalIgnoreCase))
                {
                    ShowInfo(_lang == "fr"
                        ? $"Le DDS \"{newFileName}\" est déjà importé dans {other.DdsLabel}."
                        : $"The DDS \"{newFileName}\" is already imported in {other.DdsLabel}.");
                    return;
                }

                // Rows without a file still take part here through their typed name.
                if (string.Equals(ResolveCreateTextureName(other.TextureName, other.DdsPath), newTextureName, StringComparison.OrdinalIgnoreCase))
                {
                    ShowInfo(_lang == "fr"
                        ? $"Le nom de texture \"{newTextureName}\" est déjà utilisé par {other.DdsLabel}."
                        : $"The texture name \"{newTextureName}\" is already used by {other.DdsLabel}.");
                    return;
                }
            }

            // The path is stored only after both checks pass, so a rejected file leaves the row's
            // earlier choice in place.
            row.DdsPath = path;

            // Default rows already have names, so this fills the name from the file only when the
            // user has emptied the box.
            if (string.IsNullOrWhiteSpace(row.TextureName))
                row.TextureName = Path.GetFileNameWithoutExtension(path);

            SetStatus(_lang == "fr"
                ? $"Statut : {row.DdsLabel} sélectionné."
                : $"Status: {row.DdsLabel} selected.");
        }

        private void RefreshCreateDds2Visibility()
        {
        }

        /// <summary>
        /// Fixed-slot picker for the first row. It creates the row if the list is empty and writes
        /// the path directly; CreateYtdFromDdsButton_Click checks for duplicates before building.
        /// </summary>
        private void ChooseCreateDds1Button_Click(object sender, RoutedEventArgs e)
        {
            if (_createDdsRows.Count == 0) AddCreateDdsRowInternal();
            var path = PickCreateDdsFile();
            if (string.IsNullOrWhiteSpace(path)) return;
            _createDdsRows[0].DdsPath = path;
            SetStatus(_lang == "fr" ? "Statut : DDS 1 sélectionné." : "Status: DDS 1 selected.");
        }

        /// <summary>
        /// Adds rows until a second one exists, so that index 1 can be assigned.
        /// </summary>
        private void ChooseCreateDds2Button_Click(object sender, RoutedEventArgs e)
        {
            while (_createDdsRows.Count < 2) AddCreateDdsRowInternal();
            var path = PickCreateDdsFile();
            if (string.IsNullOrWhiteSpace(path)) return;
            _createDdsRows[1].DdsPath = path;
            SetStatus(_lang == "fr" ? "Statut : DDS 2 sélectionné." : "Status: DDS 2 selected.");
        }

        /// <summary>
        /// Computes the final file name shown beside the name box: trim, use the default when
        /// blank, drop the extension, drop a trailing _nya in any case, then add .ytd. Example:
        /// "Rose_NYA.ytd" becomes "Rose.ytd", and a blank box becomes "mon_tattoo.ytd".
        /// </summary>
        private void CreateYtdNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before the final-name box
            // exists, hence the null check.
            if (CreateFinalNameTextBox == null) return;

            var name = CreateYtdNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name)) name = "mon_tattoo";
            name = Path.GetFileNameWithoutExtension(name);
            // The slice removes the last four characters, exactly the length of "_nya".
            if (name.EndsWith("_nya", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            CreateFinalNameTextBox.Text = name + ".ytd";
        }

        /// <summary>
        /// Looks for the smallest template file holding at least count textures, with the first
        /// existing match winning. Each root folder is tried with every size before the next root,
        /// so a larger template in an earlier root beats a smaller one in a later root. Returns
        /// null when nothing is found.
        /// </summary>
        private string? FindCreateTemplatePathForCount(int count)
        {
            // Search roots: a templates folder beside the executable, one four levels above it,
            // then two fixed folders on drive C.
            var roots = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "templates"),
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "templates"),
                @"C:\MivaRel\templates",
                @"C:\MivaRel\src\MivaRel.UI\templates"
            };

            // Candidate sizes are count plus a fixed list, keeping sizes of at least count,
            // deduplicated and sorted ascending. Example: count 7 gives 7, 8, 10, 12, 16, 24, 32,
            // while count 4 gives 4, 5, 6, 8 and so on.
            var sizes = new[] { count, 2, 3, 4, 5, 6, 8, 10, 12, 16, 24, 32 }
                .Where(size => size >= count)
                .Distinct()
                .OrderBy(size => size)
                .ToList();

            foreach (var root in roots)
            {
                foreach (var size in sizes)
                {
                    // GetFullPath resolves the ".." segments, so File.Exists gets a normalized
                    // path.
                    var path = Path.GetFullPath(Path.Combine(root, $"template_{size}_textures.ytd"));
                    if (File.Exists(path))
                        return path;
                }

                if (count <= 2)
                {
                    var fallback = Path.GetFullPath(Path.Combine(root, "template_2_textures.ytd"));
                    if (File.Exists(fallback))
                        return fallback;
                }
            }

            return null;
        }

        /// <summary>
        /// Resets the creation panel to a single default row and restarts numbering, so the first
        /// default name again ends with _ab.
        /// </summary>
        private void SetupCreateDdsRows()
        {
            _createDdsRows.Clear();
            _createDdsNextIndex = 1;
            AddCreateDdsRowInternal();

            if (CreateDdsRowsList != null)
                CreateDdsRowsList.ItemsSource = _createDdsRows;
        }

        /// <summary>
        /// Counterpart of ShowTexturesTab for the creation panel. It also recreates a starting row
        /// if the list is empty.
        /// </summary>
        private void ShowCreateTab()
        {
            TexturesPanel.Visibility = Visibility.Collapsed;
            BuildPanel.Visibility = Visibility.Collapsed;
            CreatePanel.Visibility = Visibility.Visible;
            Panel.SetZIndex(TexturesPanel, 1);
            Panel.SetZIndex(BuildPanel, 1);
            Panel.SetZIndex(CreatePanel, 3);
            if (_createDdsRows.Count == 0) SetupCreateDdsRows();
            RefreshTopButtonsStyle();
        }

        /// <summary>
        /// Builds a new .ytd from the creation rows. The checks run in order: at least one row,
        /// every row has an existing file, no repeated file name, no repeated texture name. The
        /// first failure shows a message and stops before any dialog opens.
        /// </summary>
        private void CreateYtdFromDdsButton_Click(object sender, RoutedEventArgs e)
        {
            // Works on a snapshot of the rows, so later steps iterate a fixed list.
            var createRows = _createDdsRows.ToList();

            if (createRows.Count == 0)
            {
                ShowInfo(_lang == "fr"
                    ? "Ajoute au moins 1 DDS."
                    : "Add at least 1 DDS.");
                return;
            }

            foreach (var row in createRows)
            {
                // File.Exists also catches files that were deleted or moved after they were
                // picked.
                if (string.IsNullOrWhiteSpace(row.DdsPath) || !File.Exists(row.DdsPath))
                {
                    ShowInfo(_lang == "fr"
                        ? "Choisis un fichier pour " + row.DdsLabel + "."
                        : "Choose a file for " + row.DdsLabel + ".");
                    return;
                }
            }

            // Doublons de noms de fichier DDS interdits : deux DDS qui s'appellent
            // pareil ne peuvent pas coexister dans le même YTD généré.
            var ddsFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false on a repeat, so the loop stops at the first duplicate. The
            // comparer ignores case, so A.dds and a.DDS clash.
            foreach (var row in createRows)
            {
                var fileName = ResolveDdsImportName(row.DdsPath!);
                if (!ddsFileNames.Add(fileName))
                {
                    ShowInfo(_lang == "fr"
                        ? "Deux DDS portent le même nom : \"" + fileName + "\". Choisis un autre DDS ou supprime la ligne en double."
                        : "Two DDS files have the same name: \"" + fileName + "\". Choose another DDS or remove the duplicate row.");
                    return;
                }
            }

            // Texture names are checked separately because two files with different names can
            // still resolve to the same texture name through the typed names.
            var textureNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in createRows)
            {
                var textureName = ResolveCreateTextureName(row.TextureName, row.DdsPath!);

                if (!textureNames.Add(textureName))
                {
                    ShowInfo(_lang == "fr"
                        ? "Deux textures portent le même nom : \"" + textureName + "\". Renomme une des lignes avant de créer le YTD."
                        : "Two textures have the same name: \"" + textureName + "\". Rename one row before creating the YTD.");
                    return;
                }
            }

            // The template path comes from FindCreateTemplate2Path; the number of rows does not
            // affect which file is used.
            var templatePath = FindCreateTemplate2Path();
            if (string.IsNullOrWhiteSpace(templatePath))
            {
                ShowInfo(_lang == "fr" ? "Template 2 textures introuvable." : "2-texture template not found.");
                return;
            }

            // Reuses the computed final name. GetFileName drops any folder part and .ytd is
            // appended when missing, so "a/b" becomes "b.ytd".
            var outName = CreateFinalNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(outName))
                outName = "mon_tattoo.ytd";

            outName = Path.GetFileName(outName);
            if (!outName.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
                outName += ".ytd";

            var dialog = new SaveFileDialog
            {
                Filter = "YTD file (*.ytd)|*.ytd",
                FileName = outName,
                DefaultExt = ".ytd"
            };

            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // All DDS files are read before CreateYtdFromDdsList is called. A read failure
                // jumps to the catch, so no build is attempted. Each pair holds the resolved
                // texture name and the texture read, in row order.
                var ddsTextures = createRows
                    .Select(row =>
                    {
                        var texture = DdsReader.Read(row.DdsPath!);
                        return (
                            ResolveCreateTextureName(row.TextureName, row.DdsPath!),
                            texture
                        );
                    })
                    .ToList();

                YtdToolCore.CreateYtdFromDdsList(
                    templatePath,
                    ddsTextures,
                    dialog.FileName,
                    null
                );

                SetStatus(_lang == "fr"
                    ? $"Statut : YTD créé avec {ddsTextures.Count} DDS."
                    : $"Status: YTD created with {ddsTextures.Count} DDS.");

                ShowInfo(_lang == "fr" ? "YTD créé avec succès." : "YTD created successfully.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
        /// <summary>
        /// Picks the French or the English string from the current language; any code other than
        /// "fr" gets English.
        /// </summary>
        private string T(string fr, string en) => _lang == "fr" ? fr : en;

        /// <summary>
        /// Translates the creation panel in two passes: named elements through FindName, then a
        /// recursive walk over the visual tree that swaps known strings in place. The walk only
        /// reaches elements currently in the visual tree; the row labels are rebuilt from _lang at
        /// the end.
        /// </summary>
        private void ApplyCreatePanelLanguage()
        {
            if (FindName("CreateTabButton") is Button createTab)
                createTab.Content = T("Création YTD", "YTD Creation");

            if (FindName("CreateTitleText") is TextBlock title)
                title.Text = T("Créer un YTD depuis DDS", "Create a YTD from DDS");

            if (FindName("CreateYtdNameLabel") is TextBlock nameLabel)
                nameLabel.Text = T("Nom du YTD", "YTD name");

            if (FindName("CreateFinalNameLabel") is TextBlock finalNameLabel)
                finalNameLabel.Text = T("Nom final", "Final name");

            if (FindName("CreateYtdFromDdsButton") is Button createButton)
                createButton.Content = T("Créer le YTD", "Create YTD");

            if (FindName("CreateHelpText") is TextBlock help)
                help.Text = T(
                    "Ajoute 1 DDS minimum. Utilise + pour ajouter une texture supplémentaire.",
                    "Add at least 1 DDS. Use + to add an extra texture.");

            void TranslateVisual(DependencyObject parent)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);

                    if (child is Button button)
                    {
                        // Matching the text of both languages makes the swap work in either
                        // direction and lets it run again without harm.
                        var text = button.Content?.ToString() ?? "";

                        if (text == "Choisir fichier" || text == "Choose file")
                            button.Content = T("Choisir fichier", "Choose file");

                        if (text == "Créer le YTD" || text == "Create YTD")
                            button.Content = T("Créer le YTD", "Create YTD");

                        if (text == "Choisir nom" || text == "Choose name")
                            button.Content = T("Choisir nom", "Choose name");
                    }

                    if (child is TextBlock tb)
                    {
                        var text = tb.Text ?? "";

                        if (text == "Nom final YTD" || text == "Final YTD name")
                            tb.Text = T("Nom final YTD", "Final YTD name");

                        if (text == "Nom final" || text == "Final name")
                            tb.Text = T("Nom final", "Final name");

                        if (text == "Nom du YTD" || text == "YTD name")
                            tb.Text = T("Nom du YTD", "YTD name");

                        // A prefix swap keeps the row number, so "Nom texture 3" becomes "Texture
                        // name 3" in English.
                        if (text.StartsWith("Nom texture "))
                            tb.Text = text.Replace("Nom texture ", T("Nom texture ", "Texture name "));

                        if (text.StartsWith("Texture name "))
                            tb.Text = text.Replace("Texture name ", T("Nom texture ", "Texture name "));
                    }

                    // Recurses into every child, including the buttons and text blocks just
                    // handled, so nested content is covered too.
                    TranslateVisual(child);
                }
            }

            TranslateVisual(this);
            // Rebuilding the row labels from _lang covers rows whose text the visual walk did not
            // reach.
            RefreshCreateDdsRowLabels();
        }

        /// <summary>
        /// Shows a short ring burst at the click point in a transparent, non-hit-testable popup, so
        /// the effect never takes the click. The popup is placed in screen coordinates, 15 pixels
        /// up and left of the point. Over 360 ms it fades from 0.95 to 0 while scaling from 0.55 to
        /// 1.55, then closes. Any failure, such as PointToScreen before the window is shown, is
        /// swallowed.
        /// </summary>
        private void SpawnCursorClickFx(Point position)
        {
            try
            {
                var screenPos = PointToScreen(position);
                var popup = new Popup
                {
                    AllowsTransparency = true,
                    Placement = PlacementMode.AbsolutePoint,
                    HorizontalOffset = screenPos.X - 15,
                    VerticalOffset = screenPos.Y - 15,
                    IsHitTestVisible = false
                };
                // One ScaleTransform drives both axes, so the rings grow evenly around the center
                // set by RenderTransformOrigin.
                var scale = new ScaleTransform(0.55, 0.55);
                var fx = new Grid
                {
                    Width = 34,
                    Height = 34,
                    Opacity = .95,
                    RenderTransformOrigin = new Point(.5, .5),
                    RenderTransform = scale
                };
                var outer = new Ellipse
                {
                    Width = 30,
                    Height = 30,
                    StrokeThickness = 2,
                    Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8A00"))
                };
                var inner = new Ellipse
                {
                    Width = 18,
                    Height = 18,
                    StrokeThickness = 1,
                    Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD15A"))
                };
                var dot = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F26B00"))
                };
                fx.Children.Add(outer);
                fx.Children.Add(inner);
                fx.Children.Add(dot);
                popup.Child = fx;
                popup.IsOpen = true;
                var d = new Duration(TimeSpan.FromMilliseconds(360));
                var fade = new DoubleAnimation(.95, 0, d);
                var grow = new DoubleAnimation(.55, 1.55, d) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                // The fade and the growth share one duration, so closing the popup when the fade
                // completes also ends the scaling.
                fade.Completed += (_, __) =>
                {
                    popup.IsOpen = false;
                    popup.Child = null;
                };
                fx.BeginAnimation(OpacityProperty, fade);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            }
            catch { }
        }

        /// <summary>
        /// Loads a .cur file from the application resources and applies it to the window and to
        /// interactive controls. Controls built from templates appear later, so the walk is
        /// repeated on Loaded and on every LayoutUpdated. Any loading failure leaves the default
        /// cursors.
        /// </summary>
        private void ApplyCustomCursor()
        {
            try
            {
                var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Images/cursor.cur", UriKind.Absolute));
                // A missing resource ends here or in the catch below, and _appCursor stays null.
                if (info?.Stream == null) return;
                _appCursor = new Cursor(info.Stream);
                Cursor = _appCursor;
                ApplyCursorToButtons(this);
                Loaded += (_, __) => ApplyCursorToButtons(this);
                LayoutUpdated += (_, __) => ApplyCursorToButtons(this);
            }
            catch { }
        }

        /// <summary>
        /// Depth-first walk of the visual tree that sets the cursor on buttons, text boxes, combo
        /// boxes, list boxes and data grids. Other elements show the cursor of an ancestor.
        /// </summary>
        private void ApplyCursorToButtons(DependencyObject parent)
        {
            if (_appCursor == null) return; var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Button b) b.Cursor = _appCursor;
                if (child is TextBox tb) tb.Cursor = _appCursor;
                if (child is ComboBox cb) cb.Cursor = _appCursor;
                if (child is ListBox lb) lb.Cursor = _appCursor;
                if (child is DataGrid dg) dg.Cursor = _appCursor;
                ApplyCursorToButtons(child);
            }
        }

        /// <summary>
        /// Opens the community invite link through the shell. UseShellExecute must be true for
        /// Process.Start to open a URL on .NET Core and later; a failure shows the error dialog.
        /// </summary>
        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.com/invite/example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void LanguageFrButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeLanguage("fr");
        }

        private void LanguageEnButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeLanguage("en");
        }

        /// <summary>
        /// Applies the language at once, refreshes the replace buttons and stores the choice. If
        /// saving fails, the status line replaces the "selected" message SetActiveLanguage just
        /// set.
        /// </summary>
        private void ChangeLanguage(string language)
        {
            SetActiveLanguage(language);
            RefreshReplaceButtonsState();

            if (!EvtarelLanguagePreference.Save(language))
            {
                SetStatus(T(
                    "Statut : langue sélectionnée, préférence non enregistrée.",
                    "Status: language selected, preference could not be saved."));
            }
        }

        /// <summary>
        /// Sets _lang and passes the code to Lang and to the update button, then rewrites all
        /// static labels in one of two branches. Each branch ends by refreshing row statuses, top
        /// buttons, layout and creation panel text, then sets a status line. Because
        /// ApplyModificationVisualLayout runs near the end, some headers set here are replaced.
        /// </summary>
        private void SetActiveLanguage(string lang)
        {
            _lang = lang;
            Lang.Set(lang);
            UpdateCenterButton.LanguageCode = lang;
            if (_finalYtdNameLabel != null) _finalYtdNameLabel.Text = T("Nom final YTD", "Final YTD name");
            TexturePreviewColumn.Header = T("Aperçu", "Preview");

            if (lang == "fr")
            {
                TexturesTabButton.Content = "Modification YTD";
                BuildTabButton.Content = "Construction YTD";

                SourceLabel.Text = "YTD source";
                BuildSourceLabel.Text = "YTD source";
                BuildOutputLabel.Text = "Nouveau YTD";

                OpenYtdButton.Content = "Ouvrir YTD";
                OpenYtdEmptyButton.Content = "Ouvrir un YTD";
                OpenYtdBuildButton.Content = "Ouvrir YTD";
                ExportDdsButton.Content = "Exporter le DDS";
                ChooseDdsButton.Content = "Choisir le DDS";
                ReplaceSelectionButton.Content = "Remplacer sélection";
                ReplaceAllButton.Content = "Tout remplacer";
                ChooseOutputButton.Content = "Choisir nom";
                CreateYtdButton.Content = "Créer le YTD";

                EmptyTitleText.Text = "Aucun fichier YTD chargé";
                EmptySubtitleText.Text = "Ouvre un fichier .ytd pour afficher ses textures.";
                SelectedTextureTitleText.Text = "Texture sélectionnée";
                BuildSummaryTitleText.Text = "Construction YTD";

                TextureNameColumn.Header = "Nom";
                TextureSizeColumn.Header = "Taille";
                TextureDdsTypeColumn.Header = "Type DDS";
                TextureMipsColumn.Header = "Mips";
                TextureSelectedDdsColumn.Header = "DDS choisi";
                BuildOriginalColumn.Header = "Texture";
                BuildReplacementColumn.Header = "DDS";
                BuildTypeColumn.Header = "Type";
                BuildStatusColumn.Header = "Statut";

                // Only the placeholder is translated; when a texture is selected, its name is left
                // as it is.
                if (SelectedTextureTextBlock.Text == "No texture selected." ||
                    SelectedTextureTextBlock.Text == "Aucune texture sélectionnée.")
                    SelectedTextureTextBlock.Text = "Aucune texture sélectionnée.";

                RefreshRowTexts();
                RefreshTopButtonsStyle();
                ApplyModificationVisualLayout();
                ApplyCreatePanelLanguage();
                SetStatus("Statut : français sélectionné.");
                return;
            }

            TexturesTabButton.Content = "YTD Modification";
            BuildTabButton.Content = "YTD Build";

            SourceLabel.Text = "Source YTD";
            BuildSourceLabel.Text = "Source YTD";
            BuildOutputLabel.Text = "New YTD";

            OpenYtdButton.Content = "Open YTD";
            OpenYtdEmptyButton.Content = "Open YTD";
            OpenYtdBuildButton.Content = "Open YTD";
            ExportDdsButton.Content = "Export DDS";
            ChooseDdsButton.Content = "Choose DDS";
            ReplaceSelectionButton.Content = "Replace selected";
            ReplaceAllButton.Content = "Replace all";
            ChooseOutputButton.Content = "Choose name";
            CreateYtdButton.Content = "Create YTD";

            EmptyTitleText.Text = "No YTD file loaded";
            EmptySubtitleText.Text = "Open a .ytd file to display its textures.";
            SelectedTextureTitleText.Text = "Selected texture";
            BuildSummaryTitleText.Text = "YTD Build";

            TextureNameColumn.Header = "Name";
            TextureSizeColumn.Header = "Size";
            TextureDdsTypeColumn.Header = "DDS Type";
            TextureMipsColumn.Header = "Mips";
            TextureSelectedDdsColumn.Header = "Chosen DDS";
            BuildOriginalColumn.Header = "Texture";
            BuildReplacementColumn.Header = "DDS";
            BuildTypeColumn.Header = "Type";
            BuildStatusColumn.Header = "Status";

            if (SelectedTextureTextBlock.Text == "No texture selected." ||
                SelectedTextureTextBlock.Text == "Aucune texture sélectionnée.")
                SelectedTextureTextBlock.Text = "No texture selected.";

            RefreshRowTexts();
            RefreshTopButtonsStyle();
            ApplyModificationVisualLayout();
            ApplyCreatePanelLanguage();
            SetStatus("Status: English selected.");
        }

        /// <summary>
        /// Retranslates each row's status word. Rows without a DDS become Pending, and the other
        /// rows map each known word to its counterpart in the current language. Filters elsewhere
        /// compare against both languages, so a status stays valid after a switch.
        /// </summary>
        private void RefreshRowTexts()
        {
            foreach (var row in _textures)
            {
                if (string.IsNullOrWhiteSpace(row.SelectedDdsPath))
                {
                    row.ReplaceStatus = _lang == "fr" ? "En attente" : "Pending";
                    continue;
                }

                if (row.ReplaceStatus == "En attente" || row.ReplaceStatus == "Pending")
                    row.ReplaceStatus = _lang == "fr" ? "En attente" : "Pending";

                if (row.ReplaceStatus == "Prét" || row.ReplaceStatus == "Ready")
                    row.ReplaceStatus = _lang == "fr" ? "Prét" : "Ready";

                if (row.ReplaceStatus == "Remplacé" || row.ReplaceStatus == "Replaced")
                    row.ReplaceStatus = _lang == "fr" ? "Remplacé" : "Replaced";
            }

            // Both grids show the same row objects, so both are refreshed to redraw the new words.
            TexturesGrid.Items.Refresh();
            BuildGrid.Items.Refresh();
        }

        /// <summary>
        /// Styles the language and tab buttons from the current state. The language matching _lang
        /// gets a check mark and the active brushes, and a tab button counts as active while its
        /// panel is visible.
        /// </summary>
        private void RefreshTopButtonsStyle()
        {
            var activeOrange = new SolidColorBrush(Color.FromRgb(184, 99, 0));
            var orangeBorder = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            var activeBlue = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            var dark = new SolidColorBrush(Color.FromArgb(153, 17, 24, 39));
            var darkBorder = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            var white = new SolidColorBrush(Colors.White);

            LanguageFrButton.Content = _lang == "fr" ? "✓ FR" : "FR";
            LanguageEnButton.Content = _lang == "en" ? "✓ EN" : "EN";

            SetButtonStyle(LanguageFrButton, _lang == "fr", activeOrange, orangeBorder, dark, darkBorder, white);
            SetButtonStyle(LanguageEnButton, _lang == "en", activeOrange, orangeBorder, dark, darkBorder, white);
            SetButtonStyle(TexturesTabButton, TexturesPanel.Visibility == Visibility.Visible, activeBlue, orangeBorder, dark, darkBorder, white);
            SetButtonStyle(BuildTabButton, BuildPanel.Visibility == Visibility.Visible, activeOrange, orangeBorder, dark, darkBorder, white);
        }

        /// <summary>
        /// Active buttons get the active brushes and a 1.5 border, inactive ones a border of 1. The
        /// foreground is the same in both cases.
        /// </summary>
        private static void SetButtonStyle(Button button, bool active, Brush activeBrush, Brush activeBorder, Brush inactiveBrush, Brush inactiveBorder, Brush foreground)
        {
            button.Background = active ? activeBrush : inactiveBrush;
            button.BorderBrush = active ? activeBorder : inactiveBorder;
            button.BorderThickness = active ? new Thickness(1.5) : new Thickness(1);
            button.Foreground = foreground;
        }

        /// <summary>
        /// The typed name wins when it has non-space text, otherwise the DDS file name is used;
        /// either way folder and extension are removed. Examples: " my_tex.dds " gives my_tex, and
        /// a blank name with D:\x\Rose.dds gives Rose. Both the duplicate checks and the build use
        /// it, so the name checked matches the name written.
        /// </summary>
        private static string ResolveCreateTextureName(string manualName, string ddsPath)
        {
            var value = manualName.Trim();
            if (!string.IsNullOrWhiteSpace(value))
                return Path.GetFileNameWithoutExtension(value);

            return Path.GetFileNameWithoutExtension(ddsPath);
        }

        /// <summary>
        /// File name without folder or extension, trimmed. It is the duplicate key, so the same
        /// name in two folders counts as a duplicate.
        /// </summary>
        private static string ResolveDdsImportName(string ddsPath)
        {
            return Path.GetFileNameWithoutExtension(ddsPath).Trim();
        }

        /// <summary>
        /// Overwrites, in place, the first ASCII occurrence of oldName in the resource's virtual
        /// data with newName. No bytes are inserted, so the new name can't be longer. The old span
        /// is zeroed first, so a shorter name is padded with zero bytes. Example: "tex_ab" (6
        /// bytes) replaced by "rose" gives r, o, s, e, 0, 0.
        /// </summary>
        private static void RenameTextureInternalName(Resource8 resource, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName))
                throw new Exception("Old texture name is empty.");

            if (string.IsNullOrWhiteSpace(newName))
                throw new Exception("New texture name is empty.");

            oldName = oldName.Trim();
            newName = newName.Trim();

            // The lengths compared are those of the trimmed strings; ASCII makes each character
            // exactly one byte, so character counts equal byte counts.
            if (newName.Length > oldName.Length)
            {
                throw new Exception(
                    $"Texture name '{newName}' is too long for template slot '{oldName}'. Max length: {oldName.Length}.");
            }

            // Encoding.ASCII turns each non-ASCII character into '?', so a name with accents is
            // written with question marks.
            var oldBytes = Encoding.ASCII.GetBytes(oldName);
            var newBytes = Encoding.ASCII.GetBytes(newName);
            var data = resource.VirtualData;

            int index = -1;

            // Linear byte scan. The outer bound stops at Length minus the name length, so data[i +
            // j] stays in range. The first match ends the search.
            for (int i = 0; i <= data.Length - oldBytes.Length; i++)
            {
                bool match = true;

                for (int j = 0; j < oldBytes.Length; j++)
                {
                    if (data[i + j] != oldBytes[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    index = i;
                    break;
                }
            }

            // With no match nothing is modified, because the exception comes before any write.
            if (index < 0)
                throw new Exception($"Texture name '{oldName}' not found in template.");

            // Zeroing the whole old span before the copy removes any trailing bytes of the old
            // name that a shorter new name would leave behind.
            Array.Clear(data, index, oldBytes.Length);
            Buffer.BlockCopy(newBytes, 0, data, index, newBytes.Length);
        }

        /// <summary>
        /// Returns the first existing template_2_textures.ytd among three places: beside the
        /// executable, four folders above it, then a fixed folder. Returns null if none exists, and
        /// the caller shows a message.
        /// </summary>
        private static string? FindCreateTemplate2Path()
        {
            var candidates = new[]
            {
                System.IO.Path.Combine(AppContext.BaseDirectory, "templates", "template_2_textures.ytd"),
                System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "templates", "template_2_textures.ytd"),
                @"C:\MivaRel\templates\template_2_textures.ytd"
            };

            foreach (var candidate in candidates)
            {
                var fullPath = System.IO.Path.GetFullPath(candidate);
                if (System.IO.File.Exists(fullPath))
                    return fullPath;
            }

            return null;
        }

        /// <summary>
        /// Opens a single-file dialog and returns the path only if it ends in .dds, in any case.
        /// Cancel returns null. Another extension returns null after a message, since the All files
        /// filter lets any file be picked.
        /// </summary>
        private string? PickCreateDdsFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "DDS files (*.dds)|*.dds|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) != true)
                return null;

            if (!dialog.FileName.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            {
                ShowInfo(_lang == "fr"
                    ? "Le fichier sélectionné doit étre un .dds."
                    : "The selected file must be a .dds file.");
                return null;
            }

            return dialog.FileName;
        }

        /// <summary>
        /// The top open button is visible and enabled only while a resource is loaded.
        /// </summary>
        private void RefreshTopOpenButtonVisibility()
        {
            if (OpenYtdButton == null)
                return;

            var hasYtd = _resource != null;
            OpenYtdButton.Visibility = hasYtd ? Visibility.Visible : Visibility.Collapsed;
            OpenYtdButton.IsEnabled = hasYtd;
        }

        /// <summary>
        /// Drops the loaded resource and clears paths, rows, text boxes and grid selections. The
        /// refresh calls that follow show the empty panel, hide the top open button and clear the
        /// previews.
        /// </summary>
        private void CloseYtdButton_Click(object sender, RoutedEventArgs e)
        {
            _resource = null;
            _ytdPath = "";
            _outputPath = "";
            _textures.Clear();
            YtdPathTextBox.Text = "";
            BuildSourceTextBox.Text = "";
            OutputYtdTextBox.Text = "";
            TexturesGrid.SelectedIndex = -1;
            BuildGrid.SelectedIndex = -1;
            UpdateEmptyState();
            RefreshTopOpenButtonVisibility();
            RefreshSelectedTextureInfo();
            SetStatus(_lang == "fr" ? "Statut : YTD fermé." : "Status: YTD closed.");
        }

        /// <summary>
        /// After switching, paints every button in the clicked button's parent panel inactive and
        /// the clicked one active. This overrides the colors RefreshTopButtonsStyle set inside
        /// ShowTexturesTab for any button that shares that panel.
        /// </summary>
        private void TexturesTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowTexturesTab();

            if (sender is Button clickedButton && clickedButton.Parent is Panel topButtonsPanel)
            {
                foreach (var child in topButtonsPanel.Children)
                {
                    if (child is Button button)
                    {
                        button.Background = (Brush)new BrushConverter().ConvertFromString("#111827")!;
                        button.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#334155")!;
                        button.Foreground = Brushes.White;
                    }
                }

                clickedButton.Background = (Brush)new BrushConverter().ConvertFromString("#2563EB")!;
                clickedButton.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#3B82F6")!;
                clickedButton.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// Same pattern as the textures tab handler, with the active colors for the creation tab.
        /// The panel text is translated after the switch so the visual walk sees the panel's
        /// elements.
        /// </summary>
        private void CreateTabButton_Click(object sender, RoutedEventArgs e)
        {
            ShowCreateTab();

            ApplyCreatePanelLanguage();

            if (sender is Button clickedButton && clickedButton.Parent is Panel topButtonsPanel)
            {
                foreach (var child in topButtonsPanel.Children)
                {
                    if (child is Button button)
                    {
                        button.Background = (Brush)new BrushConverter().ConvertFromString("#111827")!;
                        button.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#334155")!;
                        button.Foreground = Brushes.White;
                    }
                }

                clickedButton.Background = (Brush)new BrushConverter().ConvertFromString("#F26B00")!;
                clickedButton.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#FF8A00")!;
                clickedButton.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// Registers a per-user .ytd association under the current user's Software\Classes key, so
        /// no elevation is needed. The launcher path comes from EvtarelUpdateProtocol; without
        /// trust data nothing is written.
        /// </summary>
        private void RegisterYtdFileAssociation()
        {
            try
            {
                var trust = EvtarelUpdateProtocol.LoadTrust(typeof(MainWindow).Assembly);
                if (trust is null) return;

                var launcherPath = EvtarelUpdateProtocol.LayoutForApp(
                    trust,
                    EvtarelUpdateBuildInfo.VersionText).Item1.Launcher;
                // The .ytd key's default value names the ProgID. The ProgID key holds the
                // description, the icon (index 0 of the launcher) and the open command, which
                // passes the file as --open "%1".
                using var extKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\.ytd");
                extKey?.SetValue("", "MivaRel.ytdfile");

                using var typeKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\MivaRel.ytdfile");
                typeKey?.SetValue("", "EVTAREL RedM Tool YTD File");

                using var iconKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\MivaRel.ytdfile\DefaultIcon");
                iconKey?.SetValue("", $"\"{launcherPath}\",0");

                using var cmdKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\MivaRel.ytdfile\shell\open\command");
                cmdKey?.SetValue("", $"\"{launcherPath}\" --open \"%1\"");

                // Open commands are also written under Applications for two executable names, so
                // launches through either name go to the launcher as well.
                using var appKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\MivaRel.exe\shell\open\command");
                appKey?.SetValue("", $"\"{launcherPath}\" --open \"%1\"");

                using var startAppKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\EVTAREL_Start.exe\shell\open\command");
                startAppKey?.SetValue("", $"\"{launcherPath}\" --open \"%1\"");
            }
            catch
            {
                // Ne pas bloquer l'application si Windows refuse l'association.
            }
        }

        /// <summary>
        /// Awaiting an empty dispatcher operation yields once, so work already queued on the
        /// dispatcher runs before the file is loaded. It then takes the first argument after the
        /// executable path that names an existing .ytd. The launcher's --open flag is not an
        /// existing file and is skipped.
        /// </summary>
        private async Task LoadStartupYtdArgumentAsync()
        {
            await Dispatcher.InvokeAsync(() => { });

            var args = Environment.GetCommandLineArgs().Skip(1);
            var ytdPath = args.FirstOrDefault(arg =>
                !string.IsNullOrWhiteSpace(arg) &&
                File.Exists(arg) &&
                string.Equals(Path.GetExtension(arg), ".ytd", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(ytdPath))
                return;

            LoadYtd(ytdPath);
            ShowTexturesTab();
            Activate();
        }

        /// <summary>
        /// Cancelling keeps the current file. LoadYtd replaces it only when loading and listing
        /// succeed.
        /// </summary>
        private void OpenYtdButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Ouvrir un YTD",
                Filter = "YTD files (*.ytd)|*.ytd|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true) return;
            LoadYtd(dialog.FileName);
        }

        /// <summary>
        /// Reads the chosen DDS and checks it against the selected texture. On success it stores
        /// the path, the preview and a Pending status, and switches the main preview to the
        /// replacement. On failure it still stores the path but sets Error with no preview, and the
        /// Error status keeps the row out of both replace actions until a DDS that passes is
        /// chosen.
        /// </summary>
        private void ChooseDdsButton_Click(object sender, RoutedEventArgs e)
        {
            if (TexturesGrid.SelectedItem is not TextureRow row)
            {
                ShowInfo(_lang == "fr" ? "Sélectionne une texture avant de choisir un DDS." : "Select a texture before choosing a DDS.");
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = _lang == "fr" ? "Choisir le DDS de remplacement" : "Choose replacement DDS",
                Filter = "DDS files (*.dds)|*.dds|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                var ddsTexture = DdsReader.Read(dialog.FileName);
                YtdToolCore.ValidateDdsCompatibility(row.Record, ddsTexture);

                row.SelectedDdsPath = dialog.FileName;
                row.ReplacementPreviewImage = TextureRow.CreateReplacementPreview(ddsTexture);
                row.ReplaceStatus = _lang == "fr" ? "En attente" : "Pending";
                // Selection is set again so the grid keeps the row selected after Items.Refresh.
                TexturesGrid.SelectedItem = row;
                TexturesGrid.Items.Refresh();
                BuildGrid.Items.Refresh();
                RefreshReplacementPreviewPanel(row);
                RefreshReplaceButtonsState();

                // When no preview could be built, the main preview falls back to the original
                // image and the status line says so.
                if (row.ReplacementPreviewImage != null) SetMainPreviewImage(row.ReplacementPreviewImage);
                else SetMainPreviewImage(row.PreviewImage);

                SetStatus(row.ReplacementPreviewImage == null
                    ? (_lang == "fr" ? "Statut : DDS compatible, miniature non disponible." : "Status: DDS compatible, preview unavailable.")
                    : (_lang == "fr" ? "Statut : DDS compatible avec aperçu." : "Status: DDS compatible with preview."));
            }
            catch (Exception ex)
            {
                row.SelectedDdsPath = dialog.FileName;
                row.ReplacementPreviewImage = null;
                row.ReplaceStatus = _lang == "fr" ? "Erreur" : "Error";
                TexturesGrid.Items.Refresh();
                BuildGrid.Items.Refresh();
                RefreshReplacementPreviewPanel(row);
                RefreshReplaceButtonsState();
                ShowError(ex);
            }
        }

        /// <summary>
        /// Needs a loaded file and a selected row. The suggested file name is the texture name plus
        /// .dds.
        /// </summary>
        private void ExportDdsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_resource == null)
            {
                ShowInfo(_lang == "fr" ? "Aucun YTD chargé." : "No YTD loaded.");
                return;
            }

            if (TexturesGrid.SelectedItem is not TextureRow row)
            {
                ShowInfo(_lang == "fr" ? "Sélectionne une texture é exporter." : "Select a texture to export.");
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "DDS file (*.dds)|*.dds",
                FileName = row.Name + ".dds",
                DefaultExt = ".dds"
            };

            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // Extraction and writing happen in YtdToolCore.ExportTexture; any exception
                // becomes the mapped error dialog.
                YtdToolCore.ExportTexture(_resource, row.Record, dialog.FileName);
                SetStatus(_lang == "fr" ? "Statut : DDS exporté." : "Status: DDS exported.");
                ShowInfo(_lang == "fr" ? "DDS exporté avec succès." : "DDS exported successfully.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Writes the chosen DDS into the in-memory resource only; nothing reaches the disk until
        /// CreateYtdButton_Click saves.
        /// </summary>
        private void ReplaceSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_resource == null)
            {
                ShowInfo(_lang == "fr" ? "Aucun YTD chargé." : "No YTD loaded.");
                return;
            }

            if (TexturesGrid.SelectedItem is not TextureRow row)
            {
                ShowInfo(_lang == "fr" ? "Sélectionne une texture." : "Select a texture.");
                return;
            }

            if (string.IsNullOrWhiteSpace(row.SelectedDdsPath))
            {
                ShowInfo(_lang == "fr" ? "Choisis d'abord un DDS." : "Choose a DDS first.");
                return;
            }

            try
            {
                // On success the row is Replaced, so the selection button turns disabled for it.
                // On failure the catch sets Error.
                ReplaceTextureRow(row);
                RefreshSelectedTextureInfo();
                RefreshReplaceButtonsState();
                SetStatus(_lang == "fr"
                    ? "Statut : texture remplacée en mémoire. Clique sur Créer le YTD pour sauvegarder."
                    : "Status: texture replaced in memory. Click Create YTD to save.");
            }
            catch (Exception ex)
            {
                row.ReplaceStatus = _lang == "fr" ? "Erreur" : "Error";
                RefreshReplaceButtonsState();
                ShowError(ex);
            }
        }

        /// <summary>
        /// Replaces every pending row, meaning a row with a chosen DDS and a status other than
        /// Replaced or Error in either language. Each row has its own try, so one failure doesn't
        /// stop the others. Example: three pending rows with one bad file give "2 texture(s)
        /// replaced, 1 error(s)".
        /// </summary>
        private void ReplaceAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_resource == null)
            {
                ShowInfo(_lang == "fr" ? "Aucun YTD chargé." : "No YTD loaded.");
                return;
            }

            // Snapshot with ToList, because the loop changes ReplaceStatus, which this filter
            // reads.
            var pending = _textures.Where(row =>
                !string.IsNullOrWhiteSpace(row.SelectedDdsPath) &&
                row.ReplaceStatus != "Remplacé" &&
                row.ReplaceStatus != "Replaced" &&
                row.ReplaceStatus != "Erreur" &&
                row.ReplaceStatus != "Error").ToList();

            if (pending.Count == 0)
            {
                ShowInfo(_lang == "fr" ? "Aucun DDS en attente." : "No pending DDS.");
                return;
            }

            int replaced = 0;
            int errors = 0;

            foreach (var row in pending)
            {
                try
                {
                    ReplaceTextureRow(row);
                    replaced++;
                }
                catch
                {
                    row.ReplaceStatus = _lang == "fr" ? "Erreur" : "Error";
                    errors++;
                }
            }

            TexturesGrid.Items.Refresh();
            BuildGrid.Items.Refresh();
            RefreshSelectedTextureInfo();
            RefreshReplaceButtonsState();

            if (errors > 0)
                SetStatus(_lang == "fr"
                    ? $"Statut : {replaced} texture(s) remplacée(s), {errors} erreur(s)."
                    : $"Status: {replaced} texture(s) replaced, {errors} error(s).");
            else
                SetStatus(_lang == "fr"
                    ? $"Statut : {replaced} texture(s) remplacée(s) en mémoire. Clique sur Créer le YTD pour sauvegarder."
                    : $"Status: {replaced} texture(s) replaced in memory. Click Create YTD to save.");
        }

        /// <summary>
        /// Reads and validates the file again at replace time, since it may have changed after it
        /// was chosen. Replaced is set only after ReplaceTextureBytes returns, so after a throw the
        /// caller sets the status.
        /// </summary>
        private void ReplaceTextureRow(TextureRow row)
        {
            var ddsTexture = DdsReader.Read(row.SelectedDdsPath!);
            YtdToolCore.ValidateDdsCompatibility(row.Record, ddsTexture);
            YtdToolCore.ReplaceTextureBytes(_resource!, row.Record, ddsTexture);
            row.ReplaceStatus = _lang == "fr" ? "Remplacé" : "Replaced";
        }

        /// <summary>
        /// Replace selected needs a selected row with a pending DDS. Replace all needs at least two
        /// pending rows, so with exactly one the single row is replaced through the selection
        /// button.
        /// </summary>
        private void RefreshReplaceButtonsState()
        {
            var selectedRow = TexturesGrid.SelectedItem as TextureRow;
            var canReplaceSelection = selectedRow != null &&
                                     !string.IsNullOrWhiteSpace(selectedRow.SelectedDdsPath) &&
                                     selectedRow.ReplaceStatus != "Remplacé" &&
                                     selectedRow.ReplaceStatus != "Replaced" &&
                                     selectedRow.ReplaceStatus != "Erreur" &&
                                     selectedRow.ReplaceStatus != "Error";

            var pendingCount = _textures.Count(row =>
                !string.IsNullOrWhiteSpace(row.SelectedDdsPath) &&
                row.ReplaceStatus != "Remplacé" &&
                row.ReplaceStatus != "Replaced" &&
                row.ReplaceStatus != "Erreur" &&
                row.ReplaceStatus != "Error");

            ReplaceSelectionButton.IsEnabled = canReplaceSelection;
            ReplaceAllButton.IsEnabled = pendingCount >= 2;
        }


        /// <summary>
        /// The suggested name comes from the loaded file. Cancelling leaves _outputPath unchanged,
        /// and CreateYtdButton_Click checks for that.
        /// </summary>
        private void ChooseOutputButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Choisir le YTD de sortie",
                Filter = "YTD files (*.ytd)|*.ytd|All files (*.*)|*.*",
                FileName = GetDefaultOutputName()
            };

            if (dialog.ShowDialog() != true) return;

            _outputPath = dialog.FileName;
            OutputYtdTextBox.Text = _outputPath;
            SetStatus("Statut : sortie sélectionnée.");
        }

        /// <summary>
        /// Saves the in-memory resource, with any replacements, to _outputPath. Without a path it
        /// opens the chooser first and stops if that is cancelled. The default path is
        /// &lt;source&gt;_REBUILT.ytd beside the source, so the source file is not overwritten
        /// unless the user picks it.
        /// </summary>
        private void CreateYtdButton_Click(object sender, RoutedEventArgs e)
        {
            if (_resource == null)
            {
                ShowInfo("Aucun YTD chargé.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_outputPath))
            {
                ChooseOutputButton_Click(sender, e);
                if (string.IsNullOrWhiteSpace(_outputPath))
                    return;
            }

            try
            {
                _resource.Save(_outputPath);

                SetStatus("Statut : nouveau YTD créé.");
                ShowInfo("Nouveau YTD créé avec succès.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }


        /// <summary>
        /// Shows the selected row's replacement in the main preview; ShowReplacementPreview does
        /// nothing when the row has none.
        /// </summary>
        private void SelectedReplacementPreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TexturesGrid.SelectedItem is not TextureRow row) return;
            ShowReplacementPreview(row);
        }

        /// <summary>
        /// Same effect as the handler above, with the null check made here.
        /// </summary>
        private void SelectedDdsPreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TexturesGrid.SelectedItem is not TextureRow row) return;
            if (row.ReplacementPreviewImage == null) return;
            SetMainPreviewImage(row.ReplacementPreviewImage);
        }

        /// <summary>
        /// Loads the file and lists its textures before changing any state, so a failure in either
        /// step leaves the previous document in place. Only then are the resource, paths and rows
        /// replaced. Example: C:\m\skin.ytd gives the output path C:\m\skin_REBUILT.ytd.
        /// </summary>
        private void LoadYtd(string path)
        {
            try
            {
                var resource = YtdToolCore.LoadResource(path, null);
                var textures = YtdToolCore.GetTextures(resource);

                _resource = resource;
                _ytdPath = path;
                _outputPath = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + "_REBUILT.ytd");

                _textures.Clear();

                // Each row is built from its texture record together with the resource's
                // PhysicalData.
                foreach (var tex in textures)
                    _textures.Add(new TextureRow(tex, resource.PhysicalData));

                YtdPathTextBox.Text = path;
                BuildSourceTextBox.Text = path;
                OutputYtdTextBox.Text = _outputPath;

                UpdateEmptyState();
                RefreshTopOpenButtonVisibility();
                RefreshReplaceButtonsState();
                SetStatus($"Statut : {textures.Count} texture(s) détectée(s).");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Returns the first of four DLL names found in the application folder, in the listed
        /// order, or null if none is present.
        /// </summary>
        private static string? FindOodleDll()
        {
            var appDir = AppContext.BaseDirectory;

            var candidates = new[]
            {
                Path.Combine(appDir, "oo2core_5_win64.dll"),
                Path.Combine(appDir, "oo2core_7_win64.dll"),
                Path.Combine(appDir, "oo2core_8_win64.dll"),
                Path.Combine(appDir, "oo2core_9_win64.dll")
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }

            return null;
        }

        /// <summary>
        /// The grid and the empty panel are always opposite, based only on whether any rows exist.
        /// </summary>
        private void UpdateEmptyState()
        {
            var hasTextures = _textures.Count > 0;
            EmptyPanel.Visibility = hasTextures ? Visibility.Collapsed : Visibility.Visible;
            TexturesGrid.Visibility = hasTextures ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the row's original image; the replacement is not shown by this handler.
        /// </summary>
        private void TexturesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TexturesGrid.SelectedItem is not TextureRow row) return;
            OpenPreviewWindow(row);
        }

        /// <summary>
        /// Same as the textures grid handler, for the build grid selection.
        /// </summary>
        private void BuildGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BuildGrid.SelectedItem is not TextureRow row) return;
            OpenPreviewWindow(row);
        }

        /// <summary>
        /// A double-click on the main preview opens the selected row's original image, even if the
        /// preview shows the replacement.
        /// </summary>
        private void SelectedPreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount < 2) return;
            if (TexturesGrid.SelectedItem is not TextureRow row) return;
            OpenPreviewWindow(row);
        }

        /// <summary>
        /// Modal 900x900 window owned by the main window, with the image scaled uniformly. The
        /// finally clears the guard even if showing the window throws.
        /// </summary>
        private void OpenPreviewWindow(BitmapSource image)
        {
            if (_previewWindowOpening) return;
            _previewWindowOpening = true;
            try
            {
                var win = new Window
                {
                    Title = "EVTAREL RedM Tool - Aperçu",
                    Width = 900,
                    Height = 900,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    Background = new SolidColorBrush(Color.FromRgb(2, 6, 23))
                };

                var border = new Border
                {
                    Padding = new Thickness(20),
                    Background = new SolidColorBrush(Color.FromRgb(2, 6, 23))
                };

                var img = new Image
                {
                    Source = image,
                    Stretch = Stretch.Uniform
                };

                border.Child = img;
                win.Content = border;
                win.ShowDialog();
            }
            finally
            {
                _previewWindowOpening = false;
            }
        }

        /// <summary>
        /// Enlarged view of a row's original image. Unlike the BitmapSource overload, the window
        /// has no owner and is centered on the screen. A row without a preview opens nothing.
        /// </summary>
        private void OpenPreviewWindow(TextureRow row)
        {
            if (row.PreviewImage == null) return;

            var win = new Window
            {
                Title = row.Name,
                Width = 860,
                Height = 860,
                ResizeMode = ResizeMode.CanResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(2, 6, 23))
            };

            var border = new Border
            {
                Padding = new Thickness(18)
            };

            var img = new Image
            {
                Source = row.PreviewImage,
                Stretch = Stretch.Uniform
            };

            border.Child = img;
            win.Content = border;
            win.ShowDialog();
        }

        /// <summary>
        /// Shows the row's original image in the main preview.
        /// </summary>
        private void ShowOriginalPreview(TextureRow row)
        {
            SetMainPreviewImage(row.PreviewImage);
        }

        /// <summary>
        /// Leaves the current preview unchanged when the row has no replacement image.
        /// </summary>
        private void ShowReplacementPreview(TextureRow row)
        {
            if (row.ReplacementPreviewImage == null) return;
            SetMainPreviewImage(row.ReplacementPreviewImage);
        }

        /// <summary>
        /// Used as the output chooser's suggested name. With no file loaded it returns
        /// new_file.ytd.
        /// </summary>
        private string GetDefaultOutputName()
        {
            if (string.IsNullOrWhiteSpace(_ytdPath)) return "new_file.ytd";
            return Path.GetFileNameWithoutExtension(_ytdPath) + "_REBUILT.ytd";
        }

        /// <summary>
        /// Single place where the status line is written; each call replaces the previous text.
        /// </summary>
        private void SetStatus(string value)
        {
            StatusTextBlock.Text = value;
        }

        /// <summary>
        /// Modal information box without an owner window.
        /// </summary>
        private void ShowInfo(string value)
        {
            MessageBox.Show(value, "EVTAREL RedM Tool", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Maps exception text to a friendlier message by keyword, in order: compression, mipmap,
        /// dimensions, format. It searches ex.ToString(), which includes the type name, inner
        /// exceptions and stack trace, not only the message. Text matching several groups gets the
        /// first one, so text containing both "Mip" and "format" gets the mipmap message. Otherwise
        /// the exception's own message is shown.
        /// </summary>
        private void ShowError(Exception ex)
        {
            var raw = ex.ToString();
            var msg = ex.Message;

            if (raw.Contains("Oodle", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("oo2core", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("Decompress", StringComparison.OrdinalIgnoreCase))
            {
                msg = _lang == "fr"
                    ? "Impossible de lire ce YTD : compression Oodle non disponible ou fichier non supporté."
                    : "Unable to read this YTD: Oodle compression is unavailable or the file is unsupported.";
            }
            else if (raw.Contains("Mip", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("MipCount", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("mipmap", StringComparison.OrdinalIgnoreCase))
            {
                msg = _lang == "fr"
                    ? "DDS incompatible : le nombre de mipmaps ne correspond pas é la texture originale."
                    : "Incompatible DDS: the mipmap count does not match the original texture.";
            }
            else if (raw.Contains("width", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("height", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("dimension", StringComparison.OrdinalIgnoreCase))
            {
                msg = _lang == "fr"
                    ? "DDS incompatible : les dimensions ne correspondent pas é la texture originale."
                    : "Incompatible DDS: dimensions do not match the original texture.";
            }
            else if (raw.Contains("format", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("DXT", StringComparison.OrdinalIgnoreCase) ||
                     raw.Contains("BC", StringComparison.OrdinalIgnoreCase))
            {
                msg = _lang == "fr"
                    ? "DDS incompatible : le format DDS ne correspond pas é la texture originale."
                    : "Incompatible DDS: the DDS format does not match the original texture.";
            }
            else if (string.IsNullOrWhiteSpace(msg))
            {
                msg = _lang == "fr"
                    ? "Une erreur inconnue est survenue."
                    : "An unknown error occurred.";
            }

            SetStatus(_lang == "fr" ? "Statut : erreur." : "Status: error.");
            MessageBox.Show(this, msg, "EVTAREL RedM Tool", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Startup license flow. With a saved key, check runs first: valid returns at once,
        /// not_activated tries activation and saves on success, and machine_mismatch offers to send
        /// a reset request. Anything that doesn't return falls through to a loop that prompts for a
        /// key until activation succeeds or the user quits, which closes the window.
        /// </summary>
        private async Task RunLicenseGateAsync()
        {
            // Hashed hardware fingerprint, sent with each request to identify this PC.
            var machineId = GetMachineId();
            var savedKey = LoadSavedLicenseKey();

            if (!string.IsNullOrWhiteSpace(savedKey))
            {
                var check = await PostLicenseAsync("/license/check", new
                {
                    licenseKey = savedKey,
                    machineId
                });

                // Ok must be true and the status valid. A network error gives Ok false, so an
                // offline start goes on to the prompt.
                if (check.Ok && check.Status == "valid")
                    return;

                if (check.Status == "not_activated")
                {
                    var activate = await PostLicenseAsync("/license/activate", new
                    {
                        licenseKey = savedKey,
                        machineId
                    });

                    if (activate.Ok)
                    {
                        SaveLicenseKey(savedKey);
                        return;
                    }
                }

                if (check.Status == "machine_mismatch")
                {
                    var answer = MessageBox.Show(
                        "Cette licence est déjà activée sur un autre PC.\n\nVoulez-vous envoyer une demande de reset ?",
                        "EVTAREL RedM Tool - Licence",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (answer == MessageBoxResult.Yes)
                    {
                        await PostLicenseAsync("/license/reset-request", new
                        {
                            licenseKey = savedKey,
                            machineId,
                            reason = "Reset requested from EVTAREL RedM Tool"
                        });
                    }
                }
            }

            // The prompt says the key is missing or is not valid on this PC; later attempts
            // replace it with the last error.
            string prompt = string.IsNullOrWhiteSpace(savedKey)
                ? "Entrez votre clé licence EVTAREL RedM Tool."
                : "Votre licence actuelle n'est pas valide sur ce PC.";

            while (true)
            {
                var licenseKey = ShowLicenseActivationWindow(prompt);

                // Empty input or Quit closes the main window, and the Loaded handler then stops
                // because the window is no longer loaded.
                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    Close();
                    return;
                }

                // Normalized to trimmed upper case before sending, the same form SaveLicenseKey
                // stores. Example: " ab-12 " becomes "AB-12".
                licenseKey = licenseKey.Trim().ToUpperInvariant();

                var activation = await PostLicenseAsync("/license/activate", new
                {
                    licenseKey,
                    machineId
                });

                // Activation counts as successful when Ok is true and the status is activated or
                // valid.
                if (activation.Ok && (activation.Status == "activated" || activation.Status == "valid"))
                {
                    SaveLicenseKey(licenseKey);
                    MessageBox.Show(
                        "Licence activée avec succès.",
                        "EVTAREL RedM Tool - Licence",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // A mismatch always loops back with a new prompt, whether or not a reset request
                // was sent.
                if (activation.Status == "machine_mismatch")
                {
                    var answer = MessageBox.Show(
                        "Cette licence est déjà activée sur un autre PC.\n\nVoulez-vous envoyer une demande de reset ?",
                        "EVTAREL RedM Tool - Licence",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (answer == MessageBoxResult.Yes)
                    {
                        await PostLicenseAsync("/license/reset-request", new
                        {
                            licenseKey,
                            machineId,
                            reason = "Reset requested from EVTAREL RedM Tool"
                        });

                        prompt = "Demande de reset envoyée. Attendez la validation EVTAREL avant de réessayer.";
                    }
                    else
                    {
                        prompt = "Licence déjà activée sur un autre PC.";
                    }

                    continue;
                }

                // Any other outcome, including network and parse failures, shows its mapped
                // message on the next prompt.
                prompt = GetLicenseErrorMessage(activation);
            }
        }

        /// <summary>
        /// Known status codes map to fixed French messages. Any other code uses the server's
        /// message, or a generic refusal when that is blank. bad_response has no case of its own,
        /// so the raw reply body set by PostLicenseAsync is shown.
        /// </summary>
        private static string GetLicenseErrorMessage(LicenseApiResult result)
        {
            return result.Status switch
            {
                "not_found" => "Licence introuvable.",
                "banned" => "Cette licence est bannie.",
                "inactive" => "Cette licence est inactive.",
                "wrong_product" => "Cette licence n'est pas valide pour EVTAREL RedM Tool.",
                "missing_fields" => "Clé licence invalide.",
                "network_error" => "Connexion impossible au serveur de licence. Internet est requis.",
                _ => string.IsNullOrWhiteSpace(result.Message) ? "Licence refusée." : result.Message
            };
        }

        /// <summary>
        /// Never throws. It serializes the payload to JSON, POSTs it, and reads ok, status and
        /// message from the reply body whatever the HTTP status code. A body that can't be read
        /// that way gives bad_response; a transport failure or timeout gives network_error with
        /// StatusCode 0.
        /// </summary>
        private static async Task<LicenseApiResult> PostLicenseAsync(string endpoint, object payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await LicenseHttp.PostAsync(LicenseApiBaseUrl + endpoint, content);
                var text = await response.Content.ReadAsStringAsync();

                try
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;

                    // Ok is true only for the JSON literal true, so "ok": "true" as a string
                    // counts as false. A non-string status makes GetString throw, which the inner
                    // catch turns into bad_response.
                    return new LicenseApiResult
                    {
                        Ok = root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True,
                        Status = root.TryGetProperty("status", out var statusProp) ? statusProp.GetString() ?? "" : "",
                        Message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : "",
                        StatusCode = response.StatusCode,
                        Raw = text
                    };
                }
                catch
                {
                    return new LicenseApiResult
                    {
                        Ok = false,
                        Status = "bad_response",
                        Message = text,
                        StatusCode = response.StatusCode,
                        Raw = text
                    };
                }
            }
            catch (Exception ex)
            {
                return new LicenseApiResult
                {
                    Ok = false,
                    Status = "network_error",
                    Message = ex.Message,
                    StatusCode = 0,
                    Raw = ex.ToString()
                };
            }
        }

        /// <summary>
        /// Builds a modal key-entry dialog in code. It returns the typed text on Activate or Enter,
        /// and null on Quit or when the window is closed from its title bar, since result starts as
        /// null.
        /// </summary>
        private string? ShowLicenseActivationWindow(string message)
        {
            var window = new Window
            {
                Title = "EVTAREL RedM Tool - Licence",
                Width = 520,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(2, 6, 23)),
                Foreground = Brushes.White,
                Owner = this
            };

            var grid = new Grid { Margin = new Thickness(22) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var title = new TextBlock
            {
                Text = "Activation licence",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(249, 115, 22)),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var input = new TextBox
            {
                Height = 38,
                FontSize = 15,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 18)
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var activateButton = new Button
            {
                Content = "Activer",
                Width = 120,
                Height = 38,
                Margin = new Thickness(0, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(249, 115, 22)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold
            };

            var quitButton = new Button
            {
                Content = "Quitter",
                Width = 100,
                Height = 38,
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold
            };

            // Captured by the handlers below and read after ShowDialog returns.
            string? result = null;

            activateButton.Click += (_, _) =>
            {
                result = input.Text;
                window.DialogResult = true;
                window.Close();
            };

            quitButton.Click += (_, _) =>
            {
                result = null;
                window.DialogResult = false;
                window.Close();
            };

            // Enter submits the text even when empty; the caller treats empty input like Quit.
            input.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    result = input.Text;
                    window.DialogResult = true;
                    window.Close();
                }
            };

            buttons.Children.Add(activateButton);
            buttons.Children.Add(quitButton);

            Grid.SetRow(title, 0);
            Grid.SetRow(text, 1);
            Grid.SetRow(input, 2);
            Grid.SetRow(buttons, 3);

            grid.Children.Add(title);
            grid.Children.Add(text);
            grid.Children.Add(input);
            grid.Children.Add(buttons);

            window.Content = grid;

            // Focus is set once the window has loaded, so the user can type the key right away.
            window.Loaded += (_, _) => input.Focus();
            window.ShowDialog();

            return result;
        }

        /// <summary>
        /// Joins the non-blank values among five identifiers with "|" and returns the SHA-256 of
        /// that UTF-8 string as 64 uppercase hex characters. A value that can't be read is left
        /// out, so the ID differs from one computed when that value was readable.
        /// </summary>
        private static string GetMachineId()
        {
            var values = new[]
            {
                ReadWmiValue("Win32_ComputerSystemProduct", "UUID"),
                ReadWmiValue("Win32_BaseBoard", "SerialNumber"),
                ReadWmiValue("Win32_Processor", "ProcessorId"),
                ReadMachineGuid(),
                Environment.MachineName
            };

            var raw = string.Join("|", values.Where(v => !string.IsNullOrWhiteSpace(v)));
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        }

        /// <summary>
        /// MachineGuid from the local machine's cryptography key. A missing key or value, or an
        /// access error, gives an empty string.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return Convert.ToString(key?.GetValue("MachineGuid")) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The first instance's value of a WMI class property, trimmed. Like ReadMachineGuid, it
        /// returns an empty string on any failure, so the value is skipped in the join.
        /// </summary>
        private static string ReadWmiValue(string className, string property)
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {className}");
                using var results = searcher.Get();
                foreach (var item in results)
                    return Convert.ToString(item[property])?.Trim() ?? "";
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Creates the per-user folder on every call, so both loading and saving can rely on it
        /// existing.
        /// </summary>
        private static string GetLicenseFilePath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaRel");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.dat");
        }

        /// <summary>
        /// Returns the trimmed file text, or null when the file is missing or unreadable. An empty
        /// file gives an empty string, which the gate treats like no saved key.
        /// </summary>
        private static string? LoadSavedLicenseKey()
        {
            try
            {
                var path = GetLicenseFilePath();
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the file with the key in the same trimmed, upper-case form used when sending.
        /// </summary>
        private static void SaveLicenseKey(string licenseKey)
        {
            File.WriteAllText(GetLicenseFilePath(), licenseKey.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Parsed reply of a license call. Raw keeps the full reply body or exception text, and
        /// StatusCode is 0 when no response arrived.
        /// </summary>
        private sealed class LicenseApiResult
        {
            public bool Ok { get; set; }
            public HttpStatusCode StatusCode { get; set; }
            public string Status { get; set; } = "";
            public string Message { get; set; } = "";
            public string Raw { get; set; } = "";
        }
    }
}
