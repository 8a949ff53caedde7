using System;

namespace Dispatcher
{
    /// <summary>
    /// Получатель событий окна графика: печать, экспорт в Excel и смена диапазона дат (его реализует MainWindow).
    /// </summary>
    public interface GraphicWndListener
    {
        void Print(GraphicWnd Wnd);
        void Export(GraphicWnd Wnd);
        void DateChanged(DateTime From, DateTime Till, bool TillNow);
    }
}
