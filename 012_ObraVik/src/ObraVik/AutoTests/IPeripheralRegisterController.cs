/*
 * Test view of the peripheral register grid: a window handle, row expansion and scrolling, an
 * auto-refresh switch, and text lookup that returns rows whose cells expose their rectangle, value
 * and color.
 */
using System;

namespace ObraVik.AutoTests
{
    public interface IPeripheralRegisterController
    {
        long Hwnd { get; }

        bool IsRowExpanded(int row);
        void ScrollRowIntoView(int row);

        bool AutoRefreshValues { set; }
        IRow FindRowWithText(string path, int startingIndex);
    }
    
    public interface IRow
    {
        int Index { get; }

        void ScrollIntoView();
        System.Drawing.Rectangle GetCellRectangle(int cellIndex);
        string GetCellValue(int cellIndex);
        System.Drawing.Color GetCellForeColor(int cellIndex);
    }
}
