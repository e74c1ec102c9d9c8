namespace FENVETIA.UI.DataPlotter;

/// <summary>실제 렌더된 포맷의 패널/차트 레이아웃(물리 픽셀 좌표).</summary>
public sealed class RenderGeometry
{
    /// <summary>데이터 영역 좌/우(물리 픽셀).</summary>
    public double Left, Right;
    /// <summary>차트 영역 상/하(물리 픽셀).</summary>
    public double Top, Bottom;

    /// <summary>raw 로드 요청 가시구간.</summary>
    public DateTime Start, End;

    public List<PanelGeometry> Panels = new();
}

/// <summary>
/// One chart panel's vertical pixel span and its drawn value range.
/// </summary>
public sealed class PanelGeometry
{
    /// <summary>차트 영역 상/하(물리 픽셀).</summary>
    public double Top, Bottom;
    /// <summary>실제 그린 y 최소/최대.</summary>
    public double YMin, YMax;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public int[] ColumnIndices = Array.Empty<int>();
}
