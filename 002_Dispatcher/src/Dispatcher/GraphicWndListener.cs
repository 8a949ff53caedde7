using System;

namespace Dispatcher
{
    /// <summary>
    /// Receives the graph window's events: printing, export to Excel and a change of the date range (MainWindow implements it).
    /// </summary>
    public interface GraphicWndListener
    {
        void Print(GraphicWnd Wnd);
        void Export(GraphicWnd Wnd);
        void DateChanged(DateTime From, DateTime Till, bool TillNow);
    }
}
