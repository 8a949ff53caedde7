// Заменитель Microsoft.Office.Interop.Excel (Excel - внешняя программа): перечисления с числами Excel,
// только используемые значения.
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The real Excel Constants has many more members, such as xlLeft (-4131) and xlTop (-4160),
    /// which this stub lacks.
    /// </summary>
    public enum Constants
    {
        xlAutomatic = -4105,
        xlBoth = 1,
        xlCenter = -4108,
        xlNone = -4142,
        xlRight = -4152,
        xlSolid = 1
    }

    public enum XlBordersIndex
    {
        xlDiagonalDown = 5,
        xlDiagonalUp = 6,
        xlEdgeLeft = 7,
        xlEdgeTop = 8,
        xlEdgeBottom = 9,
        xlEdgeRight = 10,
        xlInsideVertical = 11,
        xlInsideHorizontal = 12
    }

    public enum XlBorderWeight
    {
        xlThin = 2
    }

    public enum XlLineStyle
    {
        xlContinuous = 1,
        xlLineStyleNone = -4142
    }

    public enum XlColorIndex
    {
        xlColorIndexAutomatic = -4105
    }

    public enum XlHAlign
    {
        xlHAlignCenter = -4108,
        xlHAlignRight = -4152
    }

    public enum XlVAlign
    {
        xlVAlignCenter = -4108
    }

    public enum XlPattern
    {
        xlPatternAutomatic = -4105,
        xlPatternSolid = 1
    }

    public enum XlChartType
    {
        xlLine = 4,
        xlColumnClustered = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }
}
