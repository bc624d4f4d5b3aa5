/*
 * Defines the dashboard's two display modes, a setting that remembers the last mode, and a
 * subscription that delivers dashboard snapshots to a handler.
 */
using System;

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
