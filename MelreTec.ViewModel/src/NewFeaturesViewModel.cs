/*
 * A view model for a dialog listing what is new in a release: it builds a title from the entry
 * assembly's version and exposes fixed header and footer text plus a list of feature items, each
 * with a title, a description and an expansion flag. The constructor decides whether the "do not
 * show again" checkbox is shown. The checkbox state is only stored and announced through
 * DoNotShowAgainChecked; nothing in this class acts on it. The OK command is the only path to
 * CloseWindow.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Reflection;
using System.Linq;

namespace MelreTec.ViewModel
{
    public class NewFeaturesViewModel : ViewAware
    {
        private bool _showCheckbox;
        private bool _doNotShowAgainChecked;

        /// <summary>
        /// The value goes through the property setter rather than the field, so the same change
        /// notification runs as for any later assignment.
        /// </summary>
        public NewFeaturesViewModel(bool showCheckbox)
        {
            ShowCheckbox = showCheckbox;
        }

        public ICommand OKClicked
        {
            // The command is looked up by this instance and the property name on every get, so
            // repeated reads by bindings ask for the same cached entry. The command parameter is
            // ignored.
            get => CommandCache.GetOrCreate(this, nameof(OKClicked), _ =>
            {
                CloseWindow();
            });
        }

        public bool ShowCheckbox
        {
            get { return _showCheckbox; }
            set
            {
                // The setter raises a change notification even when the new value equals the old
                // one; there is no equality check.
                _showCheckbox = value;
                NotifyOfPropertyChange(nameof(ShowCheckbox));
            }
        }

        public bool DoNotShowAgainChecked
        {
            get { return _doNotShowAgainChecked; }
            set
            {
                // Nothing in this class reads this flag after it is set, so the code that opens
                // the dialog has to read it.
                _doNotShowAgainChecked = value;
                NotifyOfPropertyChange(nameof(DoNotShowAgainChecked));
            }
        }

        public string TitleText
        {
            get 
            {
                // GetEntryAssembly can return null, for example when the process was started from
                // unmanaged code. The null-conditional chain then yields null instead of throwing,
                // and the same holds when the attribute is absent.
                var informationalVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                
                var version = string.IsNullOrEmpty(informationalVersion) 
                    ? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() 
                    : informationalVersion;
                    
                // If both lookups give null, the interpolation inserts nothing and the title reads
                // "Welcome to Clariti version !". The text is recomputed on every get.
                return $"Welcome to Clariti version {version}!";
            }
        }

        public string HeaderText => "Here are the key new features we have added in this release:";

        /// <summary>
        /// The getter builds a new list of new items on every read. IsExpanded values set on items
        /// from one read therefore do not carry over to a later read.
        /// </summary>
        public List<FeatureItem> Features => new List<FeatureItem>
        {
            new FeatureItem { Title = "Guided Load, Process and Analyze", Description = "Always know where you are. A new Home screen and stepper lead you through Load, Process and Analyze, with Reports always one click away. The Load page is now a run navigator: pick a run to see its flow curve, and zoom in to check it before you process." },
            new FeatureItem { Title = "Clearer series management", Description = "Keep related analyses together. WRM, injection force and intrinsic viscosity series now sit in a tree under the series they came from, with buttons to create or open each analysis. Series configuration and Series properties are side-by-side editors where Cancel really undoes, concentrations are entered on the IV series itself with a badge showing when the analysis is ready, and Pin to graph keeps other series in view while you work." },
            new FeatureItem { Title = "More capable graphs", Description = "Shape the plot without hunting through menus. The Analyze graph has a toolbar, axes are edited inline with a live preview, and the legend can be resized from any edge, scrolled or hidden. Draw your own lines on a chart from the right-click menu. Preview graph adds range navigation and contextual inspection." },
            new FeatureItem { Title = "Redesigned reporting", Description = "Build reports with confidence. The Report module opens with a clear entry screen and a setup dialog where you choose the series, axis titles and logo, then generates in the background with a Cancel button. Preview reports as paginated PDF pages and print them through the Windows print dialog. Keep several reports open at once and switch between them from the header, with charts rendered as crisp vector graphics." },
            new FeatureItem { Title = "Easier data entry and export", Description = "Get data in and out faster. Enter data is now paste-first, checking each cell as you go and only letting you proceed once the table is valid. Excel exports include a native Excel plot of your series, and you can export all data to Excel or CSV without creating a series first." },
            new FeatureItem { Title = "Expanded injectability analysis", Description = "Model your injection more precisely. Needle inner diameter is now chosen from the full ISO 9626 gauge and wall table, and a new Loaded volume input yields the Injection time alongside the injection forces." },
            new FeatureItem { Title = "Faster and more responsive", Description = "Spend less time waiting. Clariti now runs on .NET 10, the latest Microsoft platform. Loading databases, reprocessing and exporting run in the background with a progress overlay, large datasets select and analyze far more quickly, and Clariti opens with an animated startup screen instead of a frozen window." },
            new FeatureItem { Title = "Themes and color-blind palettes", Description = "Make Clariti comfortable for your eyes. A theme selector switches between light and dark mode and remembers your choice between sessions. Pick your own pass, fail and priming colors, or a color-blind-friendly preset whose Preview graph colors are tuned for each theme. Preview graph draws the raw trace in neutral gray and gives passed, failed, onset and window points their own shapes, so they read apart without relying on color." },
            new FeatureItem { Title = "Everyday usability", Description = "Small changes that add up. The Audit window loads in pages of 1000 entries in a sortable, filterable grid. Download the user manual as a PDF from the Help menu, find the column chooser more easily with %FSP shown by default, toggle chart legends from the right-click menu on preview graphs, and reset the K constant and a value in the MHS calculator with one click." }
        };

        public string FooterText => "A description of functionalities offered within Clariti can be found in the Clariti user manual. The user manual can be accessed in the 'Help' tab in the top left corner of the main window.";

        /// <summary>
        /// The OK command is the only caller of this method.
        /// </summary>
        private void CloseWindow()
        {
            this.SafelyCloseWindow();
        }
    }

    /// <summary>
    /// One entry in the Features list. Each setter raises a change notification without comparing
    /// the new value with the old one.
    /// </summary>
    public class FeatureItem : PropertyChangedBase
    {
        private bool _isExpanded;
        private string? _title;
        private string? _description;

        public string? Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyOfPropertyChange(nameof(Title));
            }
        }

        public string? Description
        {
            get => _description;
            set
            {
                _description = value;
                NotifyOfPropertyChange(nameof(Description));
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Nothing in this class reads the expansion state. It is only stored and announced
                // for whatever binds to the item.
                _isExpanded = value;
                NotifyOfPropertyChange(nameof(IsExpanded));
            }
        }
    }
}
