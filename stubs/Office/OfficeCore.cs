// Stand-in for Office's office.dll (Microsoft.Office.Core): the ribbon interfaces and the
// enums that the add-in names, with Office's own numeric values. Not Microsoft's code.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// Office's IRibbonUI also has InvalidateControl and ActivateTab, which are not in this stub.
    /// </summary>
    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public enum MsoTriState
    {
        msoTriStateToggle = -3,
        msoTriStateMixed = -2,
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1
    }

    /// <summary>
    /// Office defines well over a hundred shape types. This stub keeps only these, so a scan finds
    /// just eleven.
    /// </summary>
    public enum MsoAutoShapeType
    {
        msoShapeMixed = -2,
        msoShapeRectangle = 1,
        msoShapeRoundedRectangle = 5,
        msoShapeIsoscelesTriangle = 7,
        msoShapeOval = 9,
        msoShapeHexagon = 10,
        msoShapeHeart = 21,
        msoShapeRightArrow = 33,
        msoShape4pointStar = 91,
        msoShape5pointStar = 92,
        msoShape8pointStar = 93,
        msoShape6pointStar = 147
    }

    public enum MsoVerticalAnchor
    {
        msoVerticalAnchorMixed = -2,
        msoAnchorTop = 1,
        msoAnchorTopBaseline = 2,
        msoAnchorMiddle = 3,
        msoAnchorBottom = 4,
        msoAnchorBottomBaseLine = 5
    }

    public enum MsoArrowheadStyle
    {
        msoArrowheadStyleMixed = -2,
        msoArrowheadNone = 1,
        msoArrowheadTriangle = 2,
        msoArrowheadOpen = 3,
        msoArrowheadStealth = 4,
        msoArrowheadDiamond = 5,
        msoArrowheadOval = 6
    }

    public enum MsoLineStyle
    {
        msoLineStyleMixed = -2,
        msoLineSingle = 1,
        msoLineThinThin = 2,
        msoLineThinThick = 3,
        msoLineThickThin = 4,
        msoLineThickBetweenThin = 5
    }
}
