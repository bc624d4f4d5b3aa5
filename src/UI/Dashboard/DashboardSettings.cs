using System;
using System.Windows.Forms;
using LanShareAssistant.Contracts;
using LanShareAssistant.Application.Devices;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Dashboard
{
    public enum DashboardMode
    {
        Operations,
        Cards
    }

    public interface IDashboardSettings
    {
        DashboardMode LastMode { get; set; }
    }

    public interface IMonitoringSubscription
    {
        void Subscribe(Action<DashboardSnapshot> handler);
    }
}
