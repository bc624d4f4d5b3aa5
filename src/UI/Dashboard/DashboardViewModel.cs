using System;

namespace LanShareAssistant.UI.Dashboard
{
    /// <summary>The overview's chosen display mode and the last published dashboard snapshot.</summary>
    public sealed class DashboardViewModel
    {
        private readonly IDashboardSettings settings;

        public DashboardViewModel(IDashboardSettings settings, IMonitoringSubscription subscription)
        {
            this.settings = settings;
            Mode = settings.LastMode;
            subscription.Subscribe(snapshot =>
            {
                Snapshot = snapshot;
                OnChanged();
            });
        }

        public event EventHandler Changed;
        public DashboardMode Mode { get; private set; }
        public DashboardSnapshot Snapshot { get; private set; }

        public void SwitchTo(DashboardMode mode)
        {
            Mode = mode;
            settings.LastMode = mode;
            OnChanged();
        }

        private void OnChanged()
        {
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
