/*
 * Declares the callbacks through which graph choices leave the pane. Each of the seventeen Show
 * methods has the same signature: an id, a GroupMode flag and a Show flag. Only the graph that the
 * method name refers to differs between them. SaveContent takes just the GroupMode flag. An
 * implementer must define every member.
 */
namespace Dispatcher.Panes
{
    /// <summary>
    /// Receives the graph choices of the GraphicTypeWnd pane: showing/hiding each of the 17 graphs and saving the set
    /// (MainWindow implements it).
    /// </summary>
    public interface GraphicsListener
    {
        void ShowEnergyAC(int id, bool GroupMode, bool Show);
        void ShowEnergyRC(int id, bool GroupMode, bool Show);
        void ShowEnergyAT(int id, bool GroupMode, bool Show);
        void ShowEnergyRT(int id, bool GroupMode, bool Show);
        void ShowPowerAC(int id, bool GroupMode, bool Show);
        void ShowPowerRC(int id, bool GroupMode, bool Show);
        void ShowPowerAT(int id, bool GroupMode, bool Show);
        void ShowPowerRT(int id, bool GroupMode, bool Show);
        void ShowProfileA(int id, bool GroupMode, bool Show);
        void ShowProfileR(int id, bool GroupMode, bool Show);
        void ShowCurrentA(int id, bool GroupMode, bool Show);
        void ShowVoltageA(int id, bool GroupMode, bool Show);
        void ShowCurrentB(int id, bool GroupMode, bool Show);
        void ShowVoltageB(int id, bool GroupMode, bool Show);
        void ShowCurrentC(int id, bool GroupMode, bool Show);
        void ShowVoltageC(int id, bool GroupMode, bool Show);
        void ShowFrequency(int id, bool GroupMode, bool Show);
        void SaveContent(bool GroupMode);
    }
}
