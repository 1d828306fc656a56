using System;
using System.Data;
using Zenlanix.ServiceModel;

namespace Zenlanix.DataAccess
{
    /// <summary>
    /// 数据表转换
    /// </summary>
    public static class FIDbAccess
    {
        /// <summary>
        /// 转换为DataTable: 同样的列, 类型和行; the copy outlives the FIDataTable's Dispose.
        /// </summary>
        public static DataTable ConvertDataTable(FIDataTable table)
        {
            return table == null ? null : table.Table.Copy();
        }
    }
}
