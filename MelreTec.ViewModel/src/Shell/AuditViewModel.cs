using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel.Shell
{
    /// <summary>
    /// Audit log viewer. It shows one page of entries for a date range and an optional category.
    /// The count and the page are both bounded by the same pinned row id.
    /// </summary>
    public class AuditViewModel : ViewAware
    {
        private readonly IAuditRepository _auditRepository;
        private ObservableCollection<AuditEntry> _auditData;
        private DateTime _startDate;
        private DateTime _endDate;
        private string _eventTypeFilter;
        private string _statusMessage;
        private bool _isLoading;
        // Only the first open of the window logs an admin "access" event; refreshes and page changes must not
        // or every page visit would write another row.
        private bool _shouldLogActivity;

        // Load one page at a time: each refresh runs a count plus a page of at most this many rows,
        // on a background thread so the window stays responsive.
        public const int PageSize = 1000;

        private int _currentPage = 1;
        private int _totalCount;

        // A refresh kicked off while an earlier (slower) one is still running must be able to discard that
        // earlier result rather than letting it land over the newer one.
        private int _refreshGeneration;

        // Pages are pinned to the newest row id seen on this visit, so new log lines don't shift page boundaries.
        // 0 = not pinned yet: queried when viewing page 1, stored as the snapshot for any further page.
        private int _pinnedMaxId;

        public AuditViewModel()
        {
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
            // The default range is the last 30 days, up to the instant of construction. EndDate
            // does not move on its own afterwards; ClearFilter takes a new instant.
            _startDate = DateTime.Now.AddDays(-30);
            _endDate = DateTime.Now;
            _eventTypeFilter = string.Empty;
            _auditData = new ObservableCollection<AuditEntry>();
            _statusMessage = "Ready";
            _shouldLogActivity = true;

            // LoadPageAsync reads _shouldLogActivity synchronously before its first await. That is
            // why resetting the flag right after this call still lets this first load log, even
            // though the load finishes later.
            RefreshAuditData();

            // The constructor refresh above IS the access event; this flag is what keeps the later
            // RefreshAuditData calls (Refresh button, page changes) from logging one each.
            _shouldLogActivity = false;
        }

        #region Properties

        public ObservableCollection<AuditEntry> AuditData
        {
            get => _auditData;
            set
            {
                _auditData = value ?? new ObservableCollection<AuditEntry>();
                NotifyOfPropertyChange(() => AuditData);
            }
        }

        public DateTime StartDate
        {
            get => _startDate;
            set
            {
                _startDate = value;
                NotifyOfPropertyChange(() => StartDate);
            }
        }

        public DateTime EndDate
        {
            get => _endDate;
            set
            {
                _endDate = value;
                NotifyOfPropertyChange(() => EndDate);
            }
        }

        public string EventTypeFilter
        {
            get => _eventTypeFilter;
            set
            {
                _eventTypeFilter = value;
                NotifyOfPropertyChange(() => EventTypeFilter);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange(() => StatusMessage);
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }

        #endregion

        #region Commands

        public System.Windows.Input.ICommand RefreshCommand => CommandCache.GetOrCreate(this, nameof(RefreshCommand), _ =>
        {
            RefreshAuditData();
        });

        public System.Windows.Input.ICommand ClearFilterCommand => CommandCache.GetOrCreate(this, nameof(ClearFilterCommand), _ =>
        {
            ClearFilter();
        });

        public System.Windows.Input.ICommand CloseCommand => CommandCache.GetOrCreate(this, nameof(CloseCommand), _ =>
        {
            CloseWindow();
        });

        public System.Windows.Input.ICommand PreviousPageCommand => CommandCache.GetOrCreate(this, nameof(PreviousPageCommand), _ =>
        {
            GoToPage(CurrentPage - 1);
        });

        public System.Windows.Input.ICommand NextPageCommand => CommandCache.GetOrCreate(this, nameof(NextPageCommand), _ =>
        {
            GoToPage(CurrentPage + 1);
        });

        #endregion

        private void ClearFilter()
        {
            EventTypeFilter = string.Empty;
            StartDate = DateTime.Now.AddDays(-30);
            EndDate = DateTime.Now;
            RefreshAuditData();
        }

        #region Pagination

        /// <summary>
        /// The page currently shown, 1-based.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                _currentPage = value;
                NotifyOfPropertyChange(() => CurrentPage);
                NotifyPagerChanged();
            }
        }

        /// <summary>
        /// Total rows matching the current date range and category filter, across all pages.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                _totalCount = value;
                NotifyOfPropertyChange(() => TotalCount);
                NotifyPagerChanged();
            }
        }

        /// <summary>
        /// Ceiling division with a floor of 1. For example, 0 rows gives 1 page, 1,000 rows gives 1
        /// and 1,001 rows gives 2.
        /// </summary>
        public int TotalPages => Math.Max(1, (TotalCount + PageSize - 1) / PageSize);

        /// <summary>
        /// Both are false while a load runs, so the pager cannot start a second page load on top of
        /// one in flight.
        /// </summary>
        public bool CanGoToPreviousPage => !IsLoading && CurrentPage > 1;
        public bool CanGoToNextPage => !IsLoading && CurrentPage < TotalPages;
        public bool HasMultiplePages => TotalPages > 1;

        public string PageLabel => $"Page {CurrentPage:N0} of {TotalPages:N0}";

        /// <summary>
        /// Raises change notifications for every property that depends on the pager state.
        /// </summary>
        private void NotifyPagerChanged()
        {
            NotifyOfPropertyChange(() => TotalPages);
            NotifyOfPropertyChange(() => CanGoToPreviousPage);
            NotifyOfPropertyChange(() => CanGoToNextPage);
            NotifyOfPropertyChange(() => HasMultiplePages);
            NotifyOfPropertyChange(() => PageLabel);
        }

        #endregion

        private void RefreshAuditData()
        {
            // A refresh always restarts at page 1. That takes a new id snapshot and a fresh count
            // for the current filters.
            _ = LoadPageAsync(1);
        }

        private void GoToPage(int page)
        {
            // TotalPages here comes from the last completed load. Requests outside it, for the
            // current page, or made during a load are dropped.
            if (page < 1 || page > TotalPages || page == CurrentPage || IsLoading)
                return;

            _ = LoadPageAsync(page);
        }

        /// <summary>
        /// Loads a filter-wide row COUNT plus a single page of rows, on a background thread.
        /// </summary>
        /// <param name="page">1-based page to show (clamped into the valid range once the count is known).</param>
        private async Task LoadPageAsync(int page)
        {
            // Each load takes a new generation number. Only the newest load may publish rows, set
            // the status or clear IsLoading.
            int generation = ++_refreshGeneration;
            bool logActivity = _shouldLogActivity;

            // The filters are copied on the UI thread, so edits made during the background work
            // cannot leak into this query. A blank category becomes null, meaning no category
            // filter; any other value is trimmed.
            DateTime startDate = StartDate;
            DateTime endDate = EndDate;
            string filter = string.IsNullOrWhiteSpace(EventTypeFilter) ? null : EventTypeFilter.Trim();
            // Page 1 starts a fresh view so it gets a fresh snapshot; later pages must keep using the one
            // from page 1 or the window would silently re-slice against a log that has kept growing.
            int pinnedMaxId = page == 1 ? 0 : _pinnedMaxId;

            try
            {
                IsLoading = true;
                // The CanGoTo properties depend on IsLoading, but the IsLoading setter does not
                // raise them, so they are raised here.
                NotifyPagerChanged();
                StatusMessage = "Loading data…";

                var (items, totalCount, appliedPage, maxId) = await Task.Run(() =>
                {
                    // A single max id bounds both the count and the page query, so the two
                    // describe the same set of rows.
                    int max = pinnedMaxId > 0 ? pinnedMaxId : _auditRepository.GetLatestAuditEventId();
                    int total = _auditRepository.GetAuditEventCount(startDate, endDate, filter, max);

                    int totalPages = Math.Max(1, (total + PageSize - 1) / PageSize);
                    // The requested page is clamped to the last page that exists for the new
                    // count. For example, page 3 with 1,500 matching rows becomes page 2.
                    int effectivePage = Math.Min(page, totalPages);

                    // The offset is the number of rows before this page: page 2 skips 1,000.
                    var table = _auditRepository.GetAuditEvents(startDate, endDate, filter, PageSize, (effectivePage - 1) * PageSize, max);

                    // Null cells become 0, DateTime.MinValue or an empty string, so the grid never
                    // binds DBNull.
                    var itemList = new List<AuditEntry>(table?.Rows.Count ?? 0);
                    if (table != null)
                    {
                        foreach (System.Data.DataRow row in table.Rows)
                        {
                            itemList.Add(new AuditEntry
                            {
                                Id = row["Id"] != DBNull.Value ? Convert.ToInt32(row["Id"]) : 0,
                                Timestamp = row["Timestamp"] != DBNull.Value ? Convert.ToDateTime(row["Timestamp"]) : DateTime.MinValue,
                                EventType = row["EventType"] != DBNull.Value ? row["EventType"].ToString() : string.Empty,
                                UserName = row["UserName"] != DBNull.Value ? row["UserName"].ToString() : string.Empty,
                                Description = row["Description"] != DBNull.Value ? row["Description"].ToString() : string.Empty,
                                AdditionalInfo = row["AdditionalInfo"] != DBNull.Value ? row["AdditionalInfo"].ToString() : string.Empty
                            });
                        }
                    }

                    return (items: itemList, totalCount: total, appliedPage: effectivePage, maxId: max);
                });

                // A newer load has started. This result is dropped and IsLoading is left for the
                // newer load to clear.
                if (generation != _refreshGeneration)
                    return;

                // Stored only from the newest load, so a superseded load cannot repin the
                // snapshot.
                _pinnedMaxId = maxId;
                AuditData = new ObservableCollection<AuditEntry>(items);
                TotalCount = totalCount;
                // This can be lower than the requested page after clamping.
                CurrentPage = appliedPage;

                string rangeDescription = $"{startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}";
                string filterDescription = !string.IsNullOrEmpty(filter) ? $" (Filter: {filter})" : "";

                if (totalCount == 0)
                {
                    StatusMessage = $"No audit records found for {rangeDescription}{filterDescription}";
                }
                else if (totalCount > items.Count)
                {
                    // Row numbers are 1-based. For example, page 2 holding 1,000 items shows rows
                    // 1,001–2,000.
                    int rangeStart = (appliedPage - 1) * PageSize + 1;
                    int rangeEnd = rangeStart + items.Count - 1;
                    StatusMessage = $"Rows {rangeStart:N0}–{rangeEnd:N0} of {totalCount:N0} for {rangeDescription}{filterDescription}";
                }
                else
                {
                    StatusMessage = $"{totalCount:N0} records for {rangeDescription}{filterDescription}";
                }

                // Only the first open earns an access entry — see _shouldLogActivity.
                if (logActivity)
                {
                    // This write is inside the try, so if it throws the error is reported like a
                    // load failure, after the data is already shown.
                    _auditRepository.AddAuditEvent(
                        "ViewAuditData",
                        Environment.UserName,
                        $"Viewed audit data from {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}" +
                        (string.IsNullOrEmpty(filter) ? "" : $" with filter: {filter}"));
                }
            }
            catch (Exception ex)
            {
                // An error from a superseded load is neither shown nor logged.
                if (generation != _refreshGeneration)
                    return;

                StatusMessage = $"Error: {ex.Message}";
                _auditRepository.AddAuditEvent("AuditDataError", Environment.UserName, $"Error loading audit data: {ex.Message}");
            }
            finally
            {
                // Only the newest load clears IsLoading. Otherwise an older load finishing would
                // re-enable the pager while the newer one still runs.
                if (generation == _refreshGeneration)
                {
                    IsLoading = false;
                    NotifyPagerChanged();
                }
            }
        }

        private void CloseWindow()
        {
            this.SafelyCloseWindow();
        }
    }

    /// <summary>
    /// Class to represent an audit entry
    /// </summary>
    public class AuditEntry
    {
        public int Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string EventType { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }
        public string AdditionalInfo { get; set; }
    }
}
