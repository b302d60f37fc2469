/*
 * Shows a Blazor dialog that creates or edits one scheduled backup job, with its UI built in C#
 * through a RenderTreeBuilder. On initialization it loads the domains and reads the allowed
 * destination roots from configuration. When given an ExistingJob, it splits that job's
 * destination, JSON targets and cron schedule back into separate form fields. The user backs up
 * either a website's files or one database from one of four engines, and each engine's database
 * list is fetched lazily and cached for the dialog's lifetime. Submit and Test Run both validate
 * the form, rebuild the model with BuildModel, then call SaveAsync; SaveAsync creates a job only
 * once and updates it on every later call, so the dialog never creates two jobs.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Backup
{
    public class BackupJobFormDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by MudBlazor's dialog service and used to close the dialog with an Ok or Cancel
        /// result.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = null!;
        [Inject] private IConfiguration Config { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private ICurrentUserService CurrentUser { get; set; } = null!;
        [Inject] private IMongoDbService MongoDbService { get; set; } = null!;
        [Inject] private IPostgreSqlService PostgreSqlService { get; set; } = null!;
        [Inject] private IMsSqlService MsSqlService { get; set; } = null!;
        [Inject] private IMySqlService MySqlService { get; set; } = null!;
        [Inject] private IDomainService DomainService { get; set; } = null!;
        [Inject] private IBackupService BackupService { get; set; } = null!;
        [Inject] private IDbInstanceService Instances { get; set; } = null!;

        /// <summary>
        /// When null the dialog is in create mode; when set, its values are copied into a separate
        /// model, so the caller's object is never edited in place.
        /// </summary>
        [Parameter] public BackupJob? ExistingJob { get; set; }

        /// <summary>
        /// Item1 is the engine key used as _targetType, in the switch arms and as the key of the
        /// per-engine dictionaries; Item2 is the label shown to the user.
        /// </summary>
        private static readonly (string, string)[] DbTypes =
        {
            ("MySQL", "MySQL Database"),
            ("MSSQL", "MSSQL Database"),
            ("PostgreSQL", "PostgreSQL Database"),
            ("MongoDB", "MongoDB Database"),
        };

        /// <summary>
        /// Starts as an enabled job with a Local destination, and is replaced by a copy in edit
        /// mode.
        /// </summary>
        private BackupJob _model = new() { IsEnabled = true, DestinationType = "Local" };
        private List<Domain> _domains = new();

        private string _targetType = "Files";
        private string _targets = string.Empty;
        /// <summary>
        /// A value of 0 means no website is chosen, because BuildModel looks it up among the loaded
        /// domains and warns when nothing matches.
        /// </summary>
        private int _selectedDomainId;

        // Database selection: each item's value is "instanceId|database", so _targets names both.
        private readonly Dictionary<string, List<(string Value, string Text)>> _dbLists = DbTypes.ToDictionary(t => t.Item1, _ => new List<(string Value, string Text)>());
        /// <summary>
        /// True while an engine's list is being fetched; it switches the helper text to a loading
        /// message and blocks a second concurrent load.
        /// </summary>
        private readonly Dictionary<string, bool> _dbLoading = DbTypes.ToDictionary(t => t.Item1, _ => false);
        /// <summary>
        /// A null entry means the last load for that engine did not fail.
        /// </summary>
        private readonly Dictionary<string, string?> _dbLoadErrors = DbTypes.ToDictionary(t => t.Item1, _ => (string?)null);

        /// <summary>
        /// These four fields are turned into a cron string by BuildCron and parsed back from one by
        /// LoadFromExistingJob.
        /// </summary>
        private string _frequency = "Daily";
        private int _hour = 2;
        /// <summary>
        /// 0 is Sunday both in cron's day-of-week field and in System.DayOfWeek, so the same number
        /// serves the cron string and the display text.
        /// </summary>
        private int _dayOfWeek;
        private int _dayOfMonth = 1;

        // Allowed destination roots configured by an Admin in Panel Settings → Storage & Paths.
        private List<string> _allowedRoots = new List<string>();
        /// <summary>
        /// Defaults to the first configured root, and is left empty when no roots are configured.
        /// </summary>
        private string _selectedRoot = string.Empty;
        private string _subfolder = string.Empty;

        /// <summary>
        /// Captured during rendering and only usable after the first render; Submit and TestRun
        /// call Validate on it.
        /// </summary>
        private MudForm _form = null!;
        /// <summary>
        /// Kept in sync by the form's IsValidChanged callback, and it controls whether the action
        /// buttons are enabled.
        /// </summary>
        private bool _valid;
        /// <summary>
        /// Set for the whole length of a test run, so the button is disabled and shows
        /// "Running...".
        /// </summary>
        private bool _testing;

        // Track whether the job has already been persisted so Test Run doesn't
        // create duplicates, and so closing after a test-run-then-cancel still
        // returns the saved job.
        private int? _savedJobId;
        private bool _hasSaved;

        // Inline result shown in the dialog after a test run.
        private string? _lastTestResult;
        /// <summary>
        /// Chooses between a success and an error alert for _lastTestResult.
        /// </summary>
        private bool _lastTestSuccess;

        private bool _isEditMode => ExistingJob != null;

        /// <summary>
        /// If the type is unknown, FirstOrDefault returns a default tuple whose Item2 is null, so
        /// the raw type string is shown instead.
        /// </summary>
        private static string DbLabel(string type) =>
            DbTypes.FirstOrDefault(t => t.Item1 == type).Item2 ?? type;

        /// <summary>
        /// Leading slashes are stripped because Path.Combine returns the second path alone when
        /// that path is rooted. For example, root "D:\Backups" with subfolder " /site1 " gives
        /// "D:\Backups\site1" rather than "/site1".
        /// </summary>
        private string ComposedDestination =>
            !string.IsNullOrWhiteSpace(_subfolder)
                ? Path.Combine(_selectedRoot, _subfolder.Trim().TrimStart('\\', '/'))
                : _selectedRoot;

        /// <summary>
        /// Builds a five-field cron string (minute, hour, day of month, month, day of week) that
        /// always runs at minute 0. With _hour 2: Daily gives "0 2 * * *", Weekly on Monday gives
        /// "0 2 * * 1", and Monthly on day 15 gives "0 2 15 * *".
        /// </summary>
        private string BuildCron() => _frequency switch
        {
            "Weekly" => $"0 {_hour} * * {_dayOfWeek}",
            "Monthly" => $"0 {_hour} {_dayOfMonth} * *",
            _ => $"0 {_hour} * * *",
        };

        /// <summary>
        /// The hour is padded to two digits, so 2 becomes "02:00", and a weekly day of 0 is shown
        /// as Sunday.
        /// </summary>
        private string CronDescription => _frequency switch
        {
            "Weekly" => $"Every {(DayOfWeek)_dayOfWeek} at {_hour:00}:00",
            "Monthly" => $"Day {_dayOfMonth} of every month at {_hour:00}:00",
            _ => $"Every day at {_hour:00}:00",
        };

        /// <summary>
        /// Wraps the fields in a MudForm whose validity is bound two-way to _valid, and captures
        /// the form reference for later Validate calls.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(5, _isEditMode ? "Edit Backup Job" : "New Backup Job")));
                title.CloseComponent();
            }));
            builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudForm>(7);
                // The value passed in here and the callback below keep _valid in step with the
                // form's own validation state.
                content.AddComponentParameter(8, "IsValid", _valid);
                content.AddComponentParameter(9, "IsValidChanged", EventCallback.Factory.Create<bool>(this, v => _valid = v));
                content.AddAttribute(10, "ChildContent", (RenderFragment)BuildFormFields);
                content.AddComponentReferenceCapture(11, r => _form = (MudForm)r);
                content.CloseComponent();
            }));
            builder.AddAttribute(12, "DialogActions", (RenderFragment)BuildActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the target, destination, schedule and enabled fields. Which branches appear
        /// depends on _targetType, _allowedRoots and _lastTestResult at render time.
        /// </summary>
        private void BuildFormFields(RenderTreeBuilder b)
        {
            b.OpenComponent<MudTextField<string>>(0);
            b.AddComponentParameter(1, "Label", "Job Name");
            b.AddComponentParameter(2, "Required", true);
            b.AddComponentParameter(3, "Class", "mb-3");
            b.AddComponentParameter(4, "Value", _model.Name);
            b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _model.Name = v));
            b.CloseComponent();

            b.OpenComponent<MudSelect<string>>(6);
            b.AddComponentParameter(7, "Label", "What to back up");
            b.AddComponentParameter(8, "Required", true);
            b.AddComponentParameter(9, "Class", "mb-3");
            b.AddComponentParameter(10, "Value", _targetType);
            // The callback awaits OnTargetTypeChanged, so an engine switch clears the old
            // selection before that engine's database list starts loading.
            b.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, async v =>
            {
                _targetType = v;
                await OnTargetTypeChanged();
            }));
            b.AddAttribute(12, "ChildContent", (RenderFragment)(items =>
            {
                AddSelectItem(items, 0, "Files", "Website (files)");
                foreach (var t in DbTypes)
                {
                    // The same sequence number is reused in each loop pass, which is the usual
                    // Blazor pattern for items rendered in a loop.
                    AddSelectItem(items, 10, t.Item1, t.Item2);
                }
            }));
            b.CloseComponent();

            // Each branch uses its own sequence range, so the diff treats the website select and
            // the database select as different components.
            if (_targetType == "Files")
            {
                b.OpenComponent<MudSelect<int>>(20);
                b.AddComponentParameter(21, "Label", "Website");
                b.AddComponentParameter(22, "Class", "mb-3");
                b.AddComponentParameter(23, "Required", true);
                b.AddComponentParameter(24, "HelperText", "Select the site whose files should be backed up");
                b.AddComponentParameter(25, "Value", _selectedDomainId);
                b.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _selectedDomainId = v));
                b.AddAttribute(27, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var d in _domains)
                    {
                        AddSelectItem(items, 0, d.Id, d.Name);
                    }
                }));
                b.CloseComponent();
            }
            else
            {
                b.OpenComponent<MudSelect<string>>(30);
                b.AddComponentParameter(31, "Label", DbLabel(_targetType));
                b.AddComponentParameter(32, "Class", "mb-3");
                b.AddComponentParameter(33, "Required", true);
                // Priority order: a load in progress, then a load error, then the default hint.
                b.AddComponentParameter(34, "HelperText", _dbLoading[_targetType]
                    ? "Loading databases..."
                    : _dbLoadErrors[_targetType] ?? "Select the database to back up");
                b.AddComponentParameter(35, "Value", _targets);
                b.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _targets = v));
                // The item's text; until the list has loaded, the database name.
                b.AddComponentParameter(38, "ToStringFunc", new Func<string, string>(v =>
                    _dbLists[_targetType].FirstOrDefault(d => d.Value == v).Text ?? v[(v.IndexOf('|') + 1)..]));
                b.AddAttribute(37, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var (value, text) in _dbLists[_targetType])
                    {
                        AddSelectItem(items, 0, value, text);
                    }
                }));
                b.CloseComponent();
            }

            // With no roots configured, only a warning is rendered; _selectedRoot stays empty and
            // BuildModel refuses to save.
            if (_allowedRoots.Count == 0)
            {
                b.OpenComponent<MudAlert>(40);
                b.AddComponentParameter(41, "Severity", Severity.Warning);
                b.AddComponentParameter(42, "Class", "mb-3");
                b.AddAttribute(43, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(0, "No Backup Destination Roots configured. An Admin must add one under " +
                                       "Panel Settings → Storage & Paths before backup jobs can be created.")));
                b.CloseComponent();
            }
            else
            {
                b.OpenComponent<MudSelect<string>>(50);
                b.AddComponentParameter(51, "Label", "Destination Root");
                b.AddComponentParameter(52, "Required", true);
                b.AddComponentParameter(53, "Class", "mb-3");
                b.AddComponentParameter(54, "HelperText", "Choose one of the Backup Destination Roots configured in Panel Settings.");
                b.AddComponentParameter(55, "Value", _selectedRoot);
                b.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _selectedRoot = v));
                b.AddAttribute(57, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var r in _allowedRoots)
                    {
                        AddSelectItem(items, 0, r, r);
                    }
                }));
                b.CloseComponent();

                b.OpenComponent<MudTextField<string>>(60);
                b.AddComponentParameter(61, "Label", "Subfolder (optional)");
                b.AddComponentParameter(62, "Class", "mb-3");
                // Shows the combined root and subfolder path live as the user types.
                b.AddComponentParameter(63, "HelperText", "Final path: " + ComposedDestination);
                b.AddComponentParameter(64, "Value", _subfolder);
                b.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _subfolder = v));
                b.CloseComponent();
            }

            b.OpenComponent<MudText>(70);
            b.AddComponentParameter(71, "Typo", Typo.subtitle2);
            b.AddComponentParameter(72, "Class", "mb-1");
            b.AddAttribute(73, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Schedule")));
            b.CloseComponent();

            b.OpenComponent<MudGrid>(80);
            b.AddComponentParameter(81, "Class", "mb-3");
            b.AddAttribute(82, "ChildContent", (RenderFragment)BuildScheduleFields);
            b.CloseComponent();

            b.OpenComponent<MudText>(90);
            b.AddComponentParameter(91, "Typo", Typo.caption);
            b.AddComponentParameter(92, "Class", "mb-3");
            b.AddAttribute(93, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, $"Runs: {CronDescription} ({BuildCron()}) — server local time ({TimeZoneInfo.Local.Id})")));
            b.CloseComponent();

            b.OpenComponent<MudCheckBox<bool>>(100);
            b.AddComponentParameter(101, "Label", "Enabled");
            b.AddComponentParameter(102, "Value", _model.IsEnabled);
            b.AddComponentParameter(103, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _model.IsEnabled = v));
            b.CloseComponent();

            // Only present after a test run in this dialog; TestRun clears it at the start of each
            // new run.
            if (_lastTestResult != null)
            {
                b.OpenComponent<MudAlert>(110);
                b.AddComponentParameter(111, "Severity", _lastTestSuccess ? Severity.Success : Severity.Error);
                b.AddComponentParameter(112, "Class", "mt-3");
                b.AddAttribute(113, "ChildContent", (RenderFragment)(text => text.AddContent(0, _lastTestResult)));
                b.CloseComponent();
            }
        }

        /// <summary>
        /// The day-of-week and day-of-month inputs are mutually exclusive and appear only for the
        /// matching frequency; the hour input is always shown.
        /// </summary>
        private void BuildScheduleFields(RenderTreeBuilder b)
        {
            b.OpenComponent<MudItem>(0);
            b.AddComponentParameter(1, "xs", 5);
            b.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<string>>(0);
                item.AddComponentParameter(1, "Label", "Repeats");
                item.AddComponentParameter(2, "Value", _frequency);
                item.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _frequency = v));
                item.AddAttribute(4, "ChildContent", (RenderFragment)(items =>
                {
                    AddSelectItem(items, 0, "Daily", "Daily");
                    AddSelectItem(items, 10, "Weekly", "Weekly");
                    AddSelectItem(items, 20, "Monthly", "Monthly");
                }));
                item.CloseComponent();
            }));
            b.CloseComponent();

            if (_frequency == "Weekly")
            {
                b.OpenComponent<MudItem>(10);
                b.AddComponentParameter(11, "xs", 4);
                b.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<int>>(0);
                    item.AddComponentParameter(1, "Label", "On");
                    item.AddComponentParameter(2, "Value", _dayOfWeek);
                    item.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _dayOfWeek = v));
                    item.AddAttribute(4, "ChildContent", (RenderFragment)(items =>
                    {
                        // Produces values 0 to 6, labelled with DayOfWeek names starting at
                        // Sunday, matching cron day-of-week numbers.
                        for (var day = 0; day < 7; day++)
                        {
                            AddSelectItem(items, 0, day, ((DayOfWeek)day).ToString());
                        }
                    }));
                    item.CloseComponent();
                }));
                b.CloseComponent();
            }
            else if (_frequency == "Monthly")
            {
                b.OpenComponent<MudItem>(20);
                b.AddComponentParameter(21, "xs", 4);
                b.AddAttribute(22, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<int>>(0);
                    item.AddComponentParameter(1, "Label", "Day of month");
                    item.AddComponentParameter(2, "Min", 1);
                    // Capping at 28 keeps the chosen day present in every month, including
                    // February.
                    item.AddComponentParameter(3, "Max", 28);
                    item.AddComponentParameter(4, "Value", _dayOfMonth);
                    item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _dayOfMonth = v));
                    item.CloseComponent();
                }));
                b.CloseComponent();
            }

            b.OpenComponent<MudItem>(30);
            b.AddComponentParameter(31, "xs", 3);
            b.AddAttribute(32, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<int>>(0);
                item.AddComponentParameter(1, "Label", "Hour (0-23)");
                item.AddComponentParameter(2, "Min", 0);
                item.AddComponentParameter(3, "Max", 23);
                item.AddComponentParameter(4, "Value", _hour);
                item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _hour = v));
                item.CloseComponent();
            }));
            b.CloseComponent();
        }

        private void BuildActions(RenderTreeBuilder b)
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            b.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(10);
            b.AddComponentParameter(11, "Variant", Variant.Outlined);
            b.AddComponentParameter(12, "Color", Color.Secondary);
            b.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestRun));
            // Test Run is also disabled while a run is in progress, so a second click cannot start
            // an overlapping save and run.
            b.AddComponentParameter(14, "Disabled", !_valid || _testing);
            b.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, _testing ? "Running..." : "Test Run")));
            b.CloseComponent();

            b.OpenComponent<MudButton>(20);
            b.AddComponentParameter(21, "Variant", Variant.Filled);
            b.AddComponentParameter(22, "Color", Color.Primary);
            b.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            b.AddComponentParameter(24, "Disabled", !_valid);
            b.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(0, _isEditMode ? "Save" : "Create")));
            b.CloseComponent();
        }

        /// <summary>
        /// Uses three consecutive sequence numbers starting at the given one, so callers space
        /// their own sequence numbers at least three apart.
        /// </summary>
        private static void AddSelectItem<T>(RenderTreeBuilder b, int sequence, T value, string text)
        {
            b.OpenComponent<MudSelectItem<T>>(sequence);
            b.AddComponentParameter(sequence + 1, "Value", value);
            b.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            b.CloseComponent();
        }

        /// <summary>
        /// Roots must be loaded before LoadFromExistingJob runs, because that method matches the
        /// stored destination against them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // On failure the list stays empty; the website select then has no options and
                // BuildModel warns when the user tries to save.
                _domains = await DomainService.GetDomainsAsync();
            }
            catch
            {
                // Non-fatal — user may have no domains
            }

            // Populate the destination-root dropdown from config.
            _allowedRoots = Config.GetSection("Backup:AllowedDestinationRoots").Get<string[]>()?.ToList() ?? new List<string>();
            _selectedRoot = _allowedRoots.FirstOrDefault() ?? string.Empty;

            if (ExistingJob != null)
            {
                LoadFromExistingJob(ExistingJob);
            }

            // Preload the database list for a non-file default selection so the
            // user does not have to switch targets just to see choices.
            if (_targetType != "Files")
            {
                _ = LoadDatabasesAsync(_targetType);
            }
        }

        /// <summary>
        /// Fills the cached list for one engine by asking every known instance of that engine for
        /// its databases.
        /// </summary>
        private async Task LoadDatabasesAsync(string type)
        {
            // Returns early for an unknown type, a load already in progress, or a list that has
            // already loaded. A list that ended empty is retried the next time the engine is
            // selected.
            if (!_dbLists.ContainsKey(type) || _dbLoading[type] || _dbLists[type].Count > 0) return;

            _dbLoading[type] = true;
            // Renders the loading hint before the first await.
            StateHasChanged();
            try
            {
                // Unknown engine keys give no instances, but the guard above already limits the
                // type to the four DbTypes keys.
                var instances = type switch
                {
                    "MySQL" => await Instances.GetMySqlInstancesAsync(),
                    "MSSQL" => await Instances.GetMsSqlInstancesAsync(),
                    "PostgreSQL" => await Instances.GetPostgreSqlInstancesAsync(),
                    "MongoDB" => await Instances.GetMongoDbInstancesAsync(),
                    _ => new List<DbInstance>(),
                };
                // Every instance the panel knows for the engine, each reached with its own
                // connection string as the Databases page does; one that cannot answer is skipped.
                var errors = new List<string>();
                foreach (var inst in instances)
                {
                    try
                    {
                        var cs = Instances.BuildConnectionString(inst.Id);
                        // MySQL and MSSQL take the instance id first and the connection string
                        // second, while PostgreSQL and MongoDB take them the other way round. The
                        // default arm handles MongoDB.
                        var names = type switch
                        {
                            "MySQL" => (await MySqlService.GetDatabasesAsync(inst.Id, cs)).Select(d => d.Name),
                            "MSSQL" => (await MsSqlService.GetDatabasesAsync(inst.Id, cs)).Select(d => d.Name),
                            "PostgreSQL" => (await PostgreSqlService.GetDatabasesAsync(cs, inst.Id)).Select(d => d.Name),
                            _ => (await MongoDbService.GetDatabasesAsync(cs, inst.Id)).Select(d => d.Name),
                        };
                        // For example, instance 3 named "Primary" with database "sales" adds the
                        // value "3|sales" with the text "sales (Primary)".
                        _dbLists[type].AddRange(names.Select(n => ($"{inst.Id}|{n}", $"{n} ({inst.DisplayName})")));
                    }
                    catch (Exception ex) { errors.Add($"{inst.DisplayName}: {ex.Message}"); }
                }
                // Per-instance errors are reported only if no instance returned anything; if at
                // least one instance succeeds, the failures of the others are not shown.
                if (_dbLists[type].Count == 0 && errors.Count > 0)
                    throw new InvalidOperationException(string.Join("; ", errors));
                _dbLoadErrors[type] = null;
            }
            catch (Exception ex)
            {
                _dbLoadErrors[type] = "Could not load databases: " + ex.Message;
            }
            finally
            {
                // Runs even after a failure, so the loading flag never stays set and a later
                // selection can retry.
                _dbLoading[type] = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Targets and Schedule are not copied into the new model, because BuildModel rebuilds both
        /// from the form fields before any save.
        /// </summary>
        private void LoadFromExistingJob(BackupJob job)
        {
            _model = new BackupJob
            {
                Id = job.Id,
                OwnerId = job.OwnerId,
                Name = job.Name,
                Destination = job.Destination,
                DestinationType = job.DestinationType,
                IsEnabled = job.IsEnabled,
                DomainId = job.DomainId,
                CreatedAt = job.CreatedAt,
            };

            // Split the stored destination back into the selectable root + subfolder.
            if (!string.IsNullOrEmpty(job.Destination))
            {
                // Uses the first configured root that is a case-insensitive prefix of the
                // destination. For example, root "D:\Backups" and destination "D:\Backups\site1"
                // give the subfolder "site1". If no root matches, the first configured root and an
                // empty subfolder remain, and saving writes that path.
                var matchedRoot = _allowedRoots.FirstOrDefault(r =>
                    job.Destination.StartsWith(r, StringComparison.OrdinalIgnoreCase));
                if (matchedRoot != null)
                {
                    _selectedRoot = matchedRoot;
                    _subfolder = job.Destination.Substring(matchedRoot.Length).TrimStart('\\', '/');
                }
            }

            // Deserialize targets to restore type selection.
            try
            {
                // Only the first stored target sets up the form; any further targets are ignored
                // and are replaced on the next save.
                var targets = JsonSerializer.Deserialize<List<BackupTarget>>(job.Targets);
                var first = targets?.FirstOrDefault();
                if (first != null)
                {
                    _targetType = first.Type;
                    if (first.Type.Equals("Files", StringComparison.OrdinalIgnoreCase))
                    {
                        // A null DomainId becomes 0, which matches no domain.
                        _selectedDomainId = job.DomainId ?? 0;
                    }
                    else
                    {
                        // Rebuilds the "instanceId|database" value, so the select shows the
                        // database name even before the list loads.
                        _targets = $"{first.InstanceId}|{first.DatabaseName}";
                    }
                }
            }
            catch
            {
                // Keep defaults if parsing fails.
            }

            // Parse cron back to frequency/time for editing.
            var parts = job.Schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Any schedule that does not have exactly five fields keeps the defaults, which are
            // Daily at 02:00.
            if (parts.Length == 5)
            {
                // An hour that is not a number falls back to 2.
                _hour = int.TryParse(parts[1], out var h) ? h : 2;
                // Day of month is checked before day of week, which matches the formats BuildCron
                // produces.
                if (parts[2] != "*")
                {
                    _frequency = "Monthly";
                    _dayOfMonth = int.TryParse(parts[2], out var d2) ? d2 : 1;
                }
                else if (parts[4] != "*")
                {
                    _frequency = "Weekly";
                    _dayOfWeek = int.TryParse(parts[4], out var d) ? d : 0;
                }
                else
                {
                    _frequency = "Daily";
                }
            }
        }

        /// <summary>
        /// Both selections are cleared so that a website or database chosen for another target type
        /// cannot be saved with the new one.
        /// </summary>
        private async Task OnTargetTypeChanged()
        {
            _targets = string.Empty;
            _selectedDomainId = 0;
            if (_targetType != "Files")
            {
                await LoadDatabasesAsync(_targetType);
            }
        }

        /// <summary>
        /// Writes the form state into _model and returns false, after showing a warning, when a
        /// required choice is missing. Fields written before a failing check stay written.
        /// </summary>
        private bool BuildModel()
        {
            if (_targetType == "Files")
            {
                var domain = _domains.FirstOrDefault(d => d.Id == _selectedDomainId);
                if (domain == null)
                {
                    Snackbar.Add("Select a website to back up.", Severity.Warning);
                    return false;
                }
                _model.DomainId = domain.Id;
                // A files backup stores the domain's document root as the path to back up.
                var target = new BackupTarget { Type = "Files", Path = domain.DocumentRoot };
                _model.Targets = JsonSerializer.Serialize(new[] { target });
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_targets))
                {
                    Snackbar.Add("Select a database to back up.", Severity.Warning);
                    return false;
                }
                // A database backup is not tied to a domain, so any DomainId from an earlier files
                // selection is removed.
                _model.DomainId = null;
                // Splits at the first '|'. For example, "3|sales" gives InstanceId "3" and
                // DatabaseName "sales".
                var sep = _targets.IndexOf('|');
                var target = new BackupTarget { Type = _targetType, InstanceId = _targets[..sep], DatabaseName = _targets[(sep + 1)..] };
                _model.Targets = JsonSerializer.Serialize(new[] { target });
            }

            if (string.IsNullOrWhiteSpace(_selectedRoot))
            {
                Snackbar.Add("Choose a Destination Root.", Severity.Warning);
                return false;
            }

            _model.Destination = ComposedDestination;
            _model.Schedule = BuildCron();
            _model.DestinationType = "Local";
            // In edit mode the OwnerId copied from the existing job is kept; a new job is owned by
            // the current user, or by an empty string if there is no user id.
            if (!_isEditMode)
                _model.OwnerId = CurrentUser.UserId ?? "";
            return true;
        }

        /// <summary>
        /// Persists the current model. New jobs are created once; subsequent saves (Test Run followed by
        /// Create) update the saved id so we never create two jobs. Returns true on success.
        /// </summary>
        private async Task<bool> SaveAsync()
        {
            try
            {
                if (_isEditMode || _savedJobId.HasValue)
                {
                    // In edit mode _savedJobId stays null, so the Id copied from ExistingJob is
                    // used.
                    if (_savedJobId.HasValue)
                        _model.Id = _savedJobId.Value;
                    await BackupService.UpdateJobAsync(_model);
                }
                else
                {
                    var saved = await BackupService.CreateJobAsync(_model);
                    _savedJobId = saved.Id;
                    _model.Id = saved.Id;
                }
                _hasSaved = true;
                return true;
            }
            catch (Exception ex)
            {
                // Failures are shown to the user rather than thrown, so callers only need to check
                // the returned bool.
                Snackbar.Add(ex.Message, Severity.Error);
                return false;
            }
        }

        private async Task Submit()
        {
            // _valid reflects the result through the IsValidChanged callback bound in
            // BuildRenderTree.
            await _form.Validate();
            if (!_valid || !BuildModel()) return;
            var saved = await SaveAsync();
            if (!saved) return;
            Snackbar.Add(_isEditMode ? "Backup job updated." : "Backup job created.", Severity.Success);
            // Returns Ok(true) so the caller knows a job was saved.
            MudDialog.Close(DialogResult.Ok(true));
        }

        /// <summary>
        /// Saves before running, because RunNowAsync needs the job's id. Repeated test runs update
        /// the same saved job, and the dialog stays open.
        /// </summary>
        private async Task TestRun()
        {
            await _form.Validate();
            // Returns without saving if the form is invalid or BuildModel finds a required choice
            // missing.
            if (!_valid || !BuildModel()) return;

            _testing = true;
            _lastTestResult = null;
            var saved = await SaveAsync();
            if (!saved)
            {
                // Resets the flag here because this early return skips the finally block below.
                _testing = false;
                return;
            }
            try
            {
                // Any exception from the run is shown as a failure, both inline in the dialog and
                // in a snackbar.
                await BackupService.RunNowAsync(_model.Id);
                _lastTestSuccess = true;
                _lastTestResult = "Test run succeeded.";
                Snackbar.Add("Test run succeeded.", Severity.Success);
            }
            catch (Exception ex)
            {
                _lastTestSuccess = false;
                _lastTestResult = "Test run failed: " + ex.Message;
                Snackbar.Add("Test run failed: " + ex.Message, Severity.Error);
            }
            finally
            {
                _testing = false;
            }
        }

        private void Cancel()
        {
            // If the user clicked Test Run earlier, we've already persisted the
            // job — return Ok so the caller refreshes the list.
            MudDialog.Close(_hasSaved ? DialogResult.Ok(true) : DialogResult.Cancel());
        }
    }
}
