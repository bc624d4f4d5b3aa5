using System;
using System.Windows.Forms;
using LanShareAssistant.Contracts;
using LanShareAssistant.Application.Devices;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Platform;
using LanShareAssistant.Infrastructure.Presentation;
using LanShareAssistant.Infrastructure.Security;
using LanShareAssistant.UI.Theme;
using DevicePathValidator = LanShareAssistant.Application.Devices.PathValidator;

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
