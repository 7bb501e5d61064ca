/*
 * Defines a window contract with a show flag, a close event, refresh and close.
 */
using System;

namespace chronicle.UI
{
    public interface UIWindow
    {
        bool ShowWindow { get; set; }
        event Action onClose;
        void Refresh();
        void Close();
    }
}
