 /*
  * Two enums give fixed integer codes to data sources. Both map the same four sources to 0 through
  * 3, while 100 means Other in one and ODBC in the other.
  */
 namespace Zenlanix.Data.Connector.Client
 {
     public enum DatabaseTypes
     {
         MSSQL = 0,
         Oracle = 1,
         Excel = 2,
         SQLAnyWhere = 3,
         Other = 100,
     }
 
     /// <summary>
     /// 数据连接类型
     /// </summary>
     public enum ConnectionTypes
     {
         MSSQL = 0,
         Oracle = 1,
         Excel = 2,
         SQLAnywhere = 3,
         ODBC = 100
     }
 }
