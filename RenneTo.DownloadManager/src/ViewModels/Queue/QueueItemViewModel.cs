/*
 * Represents one download row in the queue, deriving its title, status text with remaining time,
 * percentage and two pie-segment path strings for a circular indicator from a
 * DownloadTaskQueueItem. UpdateProgress writes new sizes into the model, records a timestamped
 * sample for the time estimate, and raises the notifications that recompute Description and the
 * paths. Pause, resume and cancel mark the item as processing and pass it to delegates supplied by
 * the owner; cancelling first goes through a confirm step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Utils.Extensions;
using RenneTo.DownloadManager.ViewModel.Base;

namespace RenneTo.DownloadManager.ViewModels.Queue
{
    public class QueueItemViewModel : BaseObservableObject
    {
        /// <summary>
        /// Radius of the circular indicator; both path halves are drawn around the origin, so the
        /// circle spans -19 to 19 on each axis.
        /// </summary>
        private const int ProgressRadius = 19;

        private readonly DownloadTaskQueueItem _model;
        /// <summary>
        /// Maps the time each progress update arrived to the downloaded byte count then;
        /// CalculateEta reads its last five entries. Two updates with the same DateTime.Now value
        /// share one entry.
        /// </summary>
        private readonly Dictionary<DateTime, long> _etaMap = new();
        private readonly QueueItemActionDelegate _queueItemChangeStatusAction;
        private readonly QueueItemActionDelegate _queueItemCancelDownloadAction;
        
        private QueueStatus _status;
        private int _progress;
        private bool _isSelected;
        private bool _topBorderIsVisible;
        private bool _bottomBorderIsVisible;
        private bool _isProcessing;
        private bool _confirmCancelIsVisible;

        public Guid DownloadTaskId => _model.DownloadTaskId;
        public string Title { get; private set; }
        public string Description => GetDescription();
        public QueueStatus Status
        {
            get { return _status; }
            set
            {
                Set(ref _status, value);
                // Description, play and stop visibility and the tooltip all derive from Status, so
                // each is re-notified here.
                NotifyPropertyChanged(() => Description);
                NotifyPropertyChanged(() => StatusValue);
                NotifyPropertyChanged(() => PlayIsVisible);
                NotifyPropertyChanged(() => StopIsVisible);
                NotifyPropertyChanged(() => ChangeStatusToolTip);
            }
        }
        public string StatusValue => Status.ToString();
        /// <summary>
        /// Relies on TaskState ordering: only states declared at or before Downloading show the
        /// pause, resume and cancel controls.
        /// </summary>
        public bool ChangeStatusIsVisible => _model.State <= TaskState.Downloading;
        public bool PlayIsVisible => Status == QueueStatus.Queued;
        public bool StopIsVisible => Status == QueueStatus.InProgress;
        public int Progress
        {
            get { return _progress; }
            set
            {
                Set(ref _progress, value);
                NotifyPropertyChanged(() => ProgressText);
                NotifyPropertyChanged(() => ProgressPath0to50);
                NotifyPropertyChanged(() => ProgressPath50to100);
            }
        }
        public string ProgressText => $"{Progress}%";
        public bool ProgressTextIsVisible => _model.IsActiveTask && _model.State == TaskState.Downloading;
        public string ProgressPath0to50 => GetProgressPath0to50();
        public string ProgressPath50to100 => GetProgressPath50to100();
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                Set(ref _isSelected, value);
                TopBorderIsVisible = false;
                BottomBorderIsVisible = false;
            }
        }
        public bool TopBorderIsVisible
        {
            get { return _topBorderIsVisible; }
            set
            {
                Set(ref _topBorderIsVisible, value);
                NotifyPropertyChanged(() => TopBorderVisibility);
            }
        }
        public bool BottomBorderIsVisible
        {
            get { return _bottomBorderIsVisible; }
            set
            {
                Set(ref _bottomBorderIsVisible, value);
                NotifyPropertyChanged(() => BottomBorderVisibility);
            }
        }
        public bool IsProcessing
        {
            get { return _isProcessing; }
            set
            {
                Set(ref _isProcessing, value);
                NotifyPropertyChanged(() => IsNotProcessing);
            }
        }
        public bool IsNotProcessing => !IsProcessing;
        public Visibility TopBorderVisibility => TopBorderIsVisible ? Visibility.Visible : Visibility.Hidden;
        public Visibility BottomBorderVisibility => BottomBorderIsVisible ? Visibility.Visible : Visibility.Hidden;
        public string ChangeStatusToolTip => PlayIsVisible ? "Download Now" : "Pause Download";
        /// <summary>
        /// The cancel button hides while the confirmation is open, so only one of the two shows at
        /// a time.
        /// </summary>
        public bool CancelDownloadIsVisible => ChangeStatusIsVisible && !ConfirmCancelIsVisible;
        public bool ConfirmCancelIsVisible
        {
            get { return _confirmCancelIsVisible; }
            set 
            { 
                Set(ref _confirmCancelIsVisible, value);
                NotifyPropertyChanged(() => CancelDownloadIsVisible);
            }
        }

        public IRelayCommand ChangeStatusCommand { get; set; }
        public IRelayCommand ConfirmCancelShowCommand { get; set; }
        public IRelayCommand ConfirmCancelHideCommand { get; set; }
        public IRelayCommand CancelDownloadCommand { get; set; }

        public QueueItemViewModel(
            DownloadTaskQueueItem model,
            QueueItemActionDelegate queueItemChangeStatusAction,
            QueueItemActionDelegate queueItemCancelDownloadAction)
        {
            _model = model;
            _queueItemChangeStatusAction = queueItemChangeStatusAction;
            _queueItemCancelDownloadAction = queueItemCancelDownloadAction;

            Title = _model.Title;
            // Initial status comes only from whether the model is the active task; Progress uses
            // any progress already stored on the model.
            Status = _model.IsActiveTask ? QueueStatus.InProgress : QueueStatus.Queued;
            Progress = GetPercent(_model.DownloadProgress);

            ChangeStatusCommand = new AsyncRelayCommand(ChangeStatusAction);
            ConfirmCancelShowCommand = new AsyncRelayCommand(ConfirmCancelShowAction);
            ConfirmCancelHideCommand = new AsyncRelayCommand(ConfirmCancelHideAction);
            CancelDownloadCommand = new AsyncRelayCommand(CancelDownloadAction);
        }

        /// <summary>
        /// Marks the item busy before handing it to the owner's delegate; nothing in this class
        /// sets IsProcessing back to false.
        /// </summary>
        private async Task ChangeStatusAction()
        {
            IsProcessing = true;
            await _queueItemChangeStatusAction?.Invoke(this);
        }

        private async Task ConfirmCancelShowAction()
        {
            ConfirmCancelIsVisible = true;
        }

        private async Task ConfirmCancelHideAction()
        {
            ConfirmCancelIsVisible = false;
        }

        /// <summary>
        /// Closes the confirmation first so the cancel button reappears, then marks the item busy
        /// and invokes the cancel delegate.
        /// </summary>
        private async Task CancelDownloadAction()
        {
            await ConfirmCancelHideAction();

            IsProcessing = true;
            await _queueItemCancelDownloadAction?.Invoke(this);
        }

        /// <summary>
        /// Install states take precedence over Status: a model in InstallPackage shows "Install
        /// Package" even while Status is InProgress. Otherwise an in-progress item shows the
        /// remaining-time text followed by the size text.
        /// </summary>
        private string GetDescription()
        {
            if (_model.State == TaskState.WaitApplicationReadyToInstallPackage)
            {
                return "Wait Application ready to Install Package";
            }
            
            if (_model.State == TaskState.InstallPackage)
            {
                return "Install Package";
            }

            switch (Status)
            {
                case QueueStatus.Queued:
                    return "Queued";

                case QueueStatus.InProgress:
                    return CalculateEta() + GetProgressSizeString(_model.DownloadProgress);

                default:
                    return "N/A";
            }
        }

        private static string GetProgressSizeString(DownloadQueueProgress progress)
        {
            if (progress == null) return "N/A";

            return $"({progress.DowloadedSize.ToPrettySize()} of {progress.TotalSize.ToPrettySize()})";
        }

        /// <summary>
        /// Truncates toward zero and caps at 100: 750 of 1000 bytes gives 75, 1200 of 1000 gives
        /// 100; missing progress or a zero total gives 0, avoiding division by zero.
        /// </summary>
        private static int GetPercent(DownloadQueueProgress progress)
        {
            if (progress == null) return 0;

            if (progress.TotalSize == 0L) return 0;

            var percent = (int)((double)progress.DowloadedSize / (double)progress.TotalSize * 100.0);
            return (percent > 100) ? 100 : percent;
        }

        /// <summary>
        /// Wedge from the centre to the top point, then a clockwise arc. Progress 25 gives angle 90
        /// and end point (19, ~0), a quarter ending at the right; 50 or more gives the full right
        /// half. Splitting at 50 keeps each arc within 180 degrees, so the large-arc flag can stay
        /// 0.
        /// </summary>
        private string GetProgressPath0to50()
        {
            int r = ProgressRadius;
            var fraction = Progress < 0 ? 0 : Progress < 50 ? Progress : 50;
            var angleDegrees = 360 * (fraction / 100.0);
            var x = r * Math.Sin(angleDegrees * (Math.PI / 180));
            var y = -r * Math.Cos(angleDegrees * (Math.PI / 180));
            // Invariant formatting keeps a dot as the decimal separator in the coordinates
            // whatever the current culture.
            var text = FormattableString.Invariant($"M0,0 L0,-{r} A{r},{r} 0 0 1 {x},{y} z");
            return text;
        }

        /// <summary>
        /// Starts at the bottom point (0, 19) and stays empty up to Progress 50. Progress 75 gives
        /// fraction 25, angle 90 and end point (-19, ~0), the lower-left quarter; 100 or more gives
        /// the full left half.
        /// </summary>
        private string GetProgressPath50to100()
        {
            int r = ProgressRadius;
            var fraction = Progress <= 50 ? 0 : Progress < 100 ? (Progress - 50) : 50;
            var angleDegrees = 360 * (fraction / 100.0);
            var x = -r * Math.Sin(angleDegrees * (Math.PI / 180));
            var y = r * Math.Cos(angleDegrees * (Math.PI / 180));
            var text = FormattableString.Invariant($"M0,0 L0,{r} A{r},{r} 0 0 1 {x},{y} z");
            return text;
        }

        /// <summary>
        /// Stores the sample and new sizes before notifying, so Description and Progress read the
        /// updated values.
        /// </summary>
        internal void UpdateProgress(long totalSize, long downloadedSize)
        {
            _model.DownloadProgress ??= new DownloadQueueProgress();
            _etaMap[DateTime.Now] = downloadedSize;
            _model.DownloadProgress.TotalSize = totalSize;
            _model.DownloadProgress.DowloadedSize = downloadedSize;

            NotifyPropertyChanged(() => Description);
            Progress = GetPercent(_model.DownloadProgress);
        }

        /// <summary>
        /// Averages the byte rate between consecutive samples among the last five map entries.
        /// Samples at 0 s, 1 s and 2 s with 1000, 3000 and 5000 bytes give 2000 bytes per second;
        /// with 10000 total and 5000 downloaded that is 2.5 s remaining. Fewer than two samples
        /// give a placeholder, a zero or negative average gives N/A.
        /// </summary>
        private string CalculateEta()
        {
            var items = _etaMap.TakeLast(5).ToList();
            var speeds = new List<double>();
            if (items.Count < 2)
            {
                return $"Remaining: ... ";
            }

            for (var i = 0; i < items.Count -1; i++)
            {
                var current = items[i];
                var next = items[i + 1];
                var timeDelta = next.Key - current.Key;
                var downloadedDelta = next.Value - current.Value;
                var speed = downloadedDelta / timeDelta.TotalSeconds;
                speeds.Add(speed);
            }

            if (!speeds.Any()) return "-";
            
            var avgSpeed = speeds.Average();
            if (avgSpeed <= 0) return "N/A";

            var remaining = (_model.DownloadProgress.TotalSize - _model.DownloadProgress.DowloadedSize) / avgSpeed;
            var timeSpan = TimeSpan.FromSeconds(remaining);
            var eta = timeSpan.ToReadableString();
            return $"Remaining: {eta}";
        }
    }
}
