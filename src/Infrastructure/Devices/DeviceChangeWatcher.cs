/*
 * Turns Windows device-change notifications into one debounced VolumesChanged event. A hidden
 * native window receives WM_DEVICECHANGE, and every arrival, removal or device-node change
 * restarts a 750 ms one-shot timer. The event fires only once the burst of messages has gone
 * quiet. The timer callback runs on a thread-pool thread, so handlers are not called on the UI
 * thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LanShareAssistant.Infrastructure.Devices
{
    public sealed class DeviceChangeWatcher : NativeWindow, IDisposable
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        private readonly System.Threading.Timer debounce;
        private int disposed;

        public DeviceChangeWatcher()
        {
            debounce = new System.Threading.Timer(state => RaiseVolumesChanged(), null, Timeout.Infinite, Timeout.Infinite);
            // The window must exist before any WM_DEVICECHANGE message can be delivered, so it is
            // created in the constructor.
            CreateHandle(new CreateParams { Caption = string.Empty });
        }

        public event EventHandler VolumesChanged;

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WM_DEVICECHANGE)
            {
                int eventId = message.WParam.ToInt32();
                if (eventId == DBT_DEVICEARRIVAL || eventId == DBT_DEVICEREMOVECOMPLETE || eventId == DBT_DEVNODES_CHANGED)
                {
                    // Each new message pushes the due time back to 750 ms from now. For example,
                    // messages at 0, 200 and 400 ms produce a single event at about 1150 ms.
                    debounce.Change(750, Timeout.Infinite);
                }
            }
            base.WndProc(ref message);
        }

        private void RaiseVolumesChanged()
        {
            // Timer callbacks that are already queued when Dispose runs see this flag and do not
            // raise the event.
            if (Volatile.Read(ref disposed) != 0) return;
            EventHandler handler = VolumesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose run only once, even if it is called concurrently.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            debounce.Dispose();
            try { DestroyHandle(); }
            catch (InvalidCastException) { ReleaseHandle(); } // Mono's X11 driver destroys only windows that belong to a control.
        }
    }
}
