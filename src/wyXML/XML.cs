/*
 * Reads and writes the gateway list. It loads the XML file into a DataSet, writing a file with
 * just the expected root element when none is found under that name, and saves the DataSet back
 * without a schema. The table helpers build the gateway and interface tables from fixed field
 * lists, and add, delete or update rows chosen by equality filters on string columns. Values
 * arrays are matched to the field lists by position, so callers must pass them in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Data;

namespace wyXML
{
    class XML
    {
        //定义gatway表和interface表的字段
        private static String[] mGatewayFields;
        private static String[] mInterfaceFields;

        //静态构造函数
        static XML()
        {
            // These orders fix the index each values array must use; for example, Main's values[1]
            // for a new gateway row is the SN.
            mGatewayFields = new String[] {"name", "SN", "state", "Tx", "Rx"};
            mInterfaceFields = new String[] {"gwSN", "type", "name", "com", "ip", "port" };
        }

        //创建XML文件
        public bool CreateXMLFile(String xmlFile, String elementName)
        {
            //声明函数返回值
            bool rc = true;

            //创建XmlDocument对象，用来创建XmlDeclaration对象
            XmlDocument xmlDoc = new XmlDocument();
            //增加XML声明节点
            XmlDeclaration xmlDec = xmlDoc.CreateXmlDeclaration("1.0", "GB2312", null);
            // The declaration names GB2312, and XmlDocument.Save writes the file in the encoding
            // its declaration names.
            xmlDoc.AppendChild(xmlDec);
            //增加xml根节点
            XmlElement rootNode = xmlDoc.CreateElement(elementName);
            xmlDoc.AppendChild(rootNode);
            //保存文档
            xmlDoc.Save(xmlFile);
            return rc;
        }

        /****************针对DataTable数据的操作****************/
        //创建DataTable
        public bool CreateGatewayDataTable(ref DataTable gwDT)
        {
            //用来创建DataTable列的DataColumn对象
            DataColumn myColumn = null;
            //定义自增的列
            myColumn = gwDT.Columns.Add("gwID", System.Type.GetType("System.UInt32"));
            // IDs start at 1 and rise by 1 for each added row. This is the table's only non-string
            // column and can't be null.
            myColumn.AutoIncrement = true;
            myColumn.AutoIncrementSeed = 1;
            myColumn.AutoIncrementStep = 1;
            myColumn.AllowDBNull = false;

            // Every field column is a string, so Main stores numbers such as state and the
            // counters as text.
            for (int x = 0; x < mGatewayFields.Length; x++)
            {
                //为插入表的值创建类型化的列，并向表中加入列
                myColumn = gwDT.Columns.Add(mGatewayFields[x], System.Type.GetType("System.String")) ;
            }
            return true;
        }
        //创建DataTable
        public bool CreateInterfaceDataTable(ref DataTable ifDT)
        {
            DataColumn myColumn = null;
            //定义自增的列
            myColumn = ifDT.Columns.Add("ifID", System.Type.GetType("System.UInt32"));
            myColumn.AutoIncrement = true;
            myColumn.AutoIncrementSeed = 1;
            myColumn.AutoIncrementStep = 1;
            myColumn.AllowDBNull = false;

            for (Int32 i = 0; i < mInterfaceFields.Length; i++)
            {
                myColumn = ifDT.Columns.Add(mInterfaceFields[i], System.Type.GetType("System.String"));
            }
            return true;
        }

        //增加网关
        public bool AddGatewayToDataTable(ref DataTable gwDT, String[] values)
        {
            //定义函数返回值
            bool rc = true;
            try
            {
                // NewRow fills in the auto-increment ID. A values array shorter than the field
                // list throws IndexOutOfRangeException, which is caught and reported as false.
                DataRow newRow = gwDT.NewRow();
                for (int i = 0; i < mGatewayFields.Length; i++)
                {
                    newRow[mGatewayFields[i]] = values[i];
                }
                gwDT.Rows.Add(newRow);
            }
            catch (System.Exception ex)
            {
                rc = false;
            }
            return rc;
        }
        //增加接口
        public bool AddInterfaceToDataTable(ref DataTable ifDT, String[] values)
        {
            //定义函数返回值
            bool rc = true;
            try
            {
                DataRow newRow = ifDT.NewRow();
                for (int i = 0; i < mInterfaceFields.Length; i++)
                {
                    // values[i] goes to field i; for example, index 1 is the interface type as
                    // text.
                    newRow[mInterfaceFields[i]] = values[i];
                }
                ifDT.Rows.Add(newRow);
            }
            catch (System.Exception ex)
            {
                rc = false;
            }
            return rc;
        }

        //增加节点
        public bool AddNodeToDataTable(ref DataTable dt, String[] fields, String[] values)
        {
            //声明函数返回值
            bool rc = true;
            try
            {
                DataRow newRow = dt.NewRow();
                for (int i = 0; i < fields.Length; i++)
                {
                    newRow[fields[i]] = values[i];
                }
                dt.Rows.Add(newRow);
            }
            catch(System.Exception ex)
            {
                rc = false;
            }
            return rc;
        }

        //删除网关 
        public Boolean DeleteGatewayFromDataTable(ref DataTable dt, String gwSN)
        {
            //声明函数返回值
            Boolean rc = true;
            //定义条件查询的条件
            String queryConditions = "SN='" + (gwSN ?? "").Replace("'", "''") + "'";
            try
            {
                // Filter example: an SN of A'1 gives SN='A''1', because a quote inside a Select
                // string literal is written twice. A null SN is treated as empty.
                DataRow[] findRows = dt.Select(queryConditions);
                // Select returns an array, so rows can be removed from the table while looping
                // over it.
                foreach (DataRow dr in findRows)
                {
                    dt.Rows.Remove(dr);
                }
            }
            catch (System.Exception ex)
            {
                rc = false;
            }
            return rc;
        }

        //删除节点 
        public Boolean DeleteNodeFromDataTable(ref DataTable dt, String[] fields, String[] values)
        {
            //声明函数返回值
            Boolean rc = true;
            //定义条件查询的条件
            String queryConditions = "";
            // Builds field='value' terms joined with "and". For example, {gwSN, type} with {S1, 2}
            // gives gwSN='S1' and type='2'.
            for (int i = 0; i < fields.Length; i++)
            {
                if (i != 0)
                {
                    queryConditions += " and ";
                }
                queryConditions += fields[i] + "='" + (values[i] ?? "").Replace("'", "''") + "'";
            }
            try
            {
                DataRow[] findRows = dt.Select(queryConditions);
                foreach (DataRow dr in findRows)
                {
                    dt.Rows.Remove(dr);
                }
            }
            catch (System.Exception ex)
            {
                rc = false;
            }
            return rc;
        }
        //更新节点信息
        public Boolean UpdateNodeFromDataTable(ref DataTable dt, String[] selFields, String[] selVals, String[] updateFields, String[] updateVals)
        {
            //声明函数返回值
            Boolean rc = true;
            //定义条件查询的条件
            String queryConditions = "";
            for (int i = 0; i < selFields.Length; i++)
            {
                if (i != 0)
                {
                    queryConditions += " and ";
                }
                // Matching is exact string equality on every selector field.
                queryConditions += selFields[i] + "='" + (selVals[i] ?? "").Replace("'", "''") + "'";
            }
            try
            {
                // Every matching row gets every update field. When no row matches, nothing changes
                // and the result is still true.
                DataRow[] findRows = dt.Select(queryConditions);
                foreach (DataRow dr in findRows)
                {
                    for (int i = 0; i < updateFields.Length; i++)
                    {
                        dr[updateFields[i]] = updateVals[i];
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors such as an unknown column name return false rather than throwing.
                rc = false;
            }
            return rc;
        }

        //查询节点
        public DataTable SelectNodesFromDataTable(DataTable dt, String[] fields, String[] values)
        {
            //声明函数返回值
            DataTable sltDT=null;
            //定义条件查询的条件
            String queryConditions = "";
            for (int i = 0; i < fields.Length; i++)
            {
                if (i != 0)
                {
                    queryConditions += " and ";
                }
                queryConditions += fields[i] + "='" + (values[i] ?? "").Replace("'", "''") + "'";
            }
            try
            {
                sltDT = dt.Clone();
                DataRow[] findRows = dt.Select(queryConditions);
                foreach (DataRow row in findRows)
                {
                    sltDT.ImportRow(row);
                }
            }
            catch (System.Exception ex)
            { 
                sltDT = null;
            }
            return sltDT;
        }


        /*****************针对DataSet数据的操作*****************/
        //将xml文件转化为DataSet格式
        public DataSet ConvertXMLFileToDataSet(String xmlFile,String elementName) 
        {
            // A new DataSet is named NewDataSet, so a missing file falls through to the branch
            // below that creates one.
            DataSet xmlDS=new DataSet();
            //读取xml文件时不解析DTD和外部实体
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            try
            {
                // XmlReadMode.Auto uses a schema in the file if one is present; otherwise it
                // infers tables and string columns from the elements.
                using (XmlReader reader = XmlReader.Create(xmlFile, readerSettings))
                {
                    xmlDS.ReadXml(reader, XmlReadMode.Auto);
                }
            }
            catch (System.Exception ex)
            {
                //文件存在却读取失败时不覆盖它，返回null
                if (File.Exists(xmlFile))
                {
                    return null;
                }
            }
            //xml文件读取之后，验证是否存在
            try
            {
                // This branch runs for a missing file or one whose root name differs. The file is
                // then rewritten with an empty root and read again into the same DataSet.
                if (!xmlDS.DataSetName.Equals(elementName))
                {
                    if (CreateXMLFile(xmlFile, elementName))
                    {
                        //加载xml文件
                        using (XmlReader reader = XmlReader.Create(xmlFile, readerSettings))
                        {
                            xmlDS.ReadXml(reader, XmlReadMode.Auto);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                //创建或重新读取失败时返回null
                xmlDS = null;
            }
            // Returns the loaded data, or null when an existing file couldn't be read or the new
            // file couldn't be created or read.
            return xmlDS;
        }
        //将DataSet格式的数据，转换为xml格式输出
        public Boolean ConverDataSetToXMLFile(DataSet xmlDS,String xmlFile)
        {
            Boolean rc = true;
            try
            {
                // IgnoreSchema writes rows only. Empty tables leave no elements, so on reload Main
                // creates them again, and the column types of saved tables are inferred as
                // strings.
                xmlDS.WriteXml(xmlFile, XmlWriteMode.IgnoreSchema);
            }
            catch (System.Exception ex)
            {
                // Write failures such as a locked file just return false, and the callers in Main
                // don't check the result.
                rc = false;
            }
            return rc;
        }
    }
}
