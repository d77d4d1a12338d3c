namespace CadCore.Contracts
{
    /// <summary>
    /// 范围面积统计采样点的排序方式。
    /// </summary>
    public enum AreaStatisticsOrderMode
    {
        /// <summary>行优先。</summary>
        RowFirst = 0,
        /// <summary>列优先。</summary>
        ColumnFirst = 1,
        /// <summary>按用户指定路径。</summary>
        CustomPath = 2
    }
}
