/*
 * Downloads one file over HTTP into the program directory. downloadFile requests url plus file
 * name by plain concatenation, so the URL must end with a separator. It streams the body to runDir
 * plus the save name in 1 KB blocks, overwriting any existing file. It returns true on success and
 * false on any exception, and the finally block closes the file and the response either way.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;

namespace wyUpgrade
{
    class Upgrade
    {
        //定义全局变量-运行目录
        private static String mRunDir;

        //构造函数
        public Upgrade(String runDir)
        {
            mRunDir = runDir;
        }

        //实现文件下载功能
        public bool downloadFile(String url, String downloadFileName, String saveFileName)
        {
            int byteRead = 0;
            byte[] data = new byte[1024];
            //下载文件的URL
            Uri urlAddr = new Uri(url + downloadFileName);
            //更新升级文件的URL
            String updateFile = mRunDir + saveFileName;
            HttpWebResponse httpResp = null;
            Stream stream = null;
            try
            {
                //创建一个HttpWebRequest对象来读取资源
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(urlAddr);
                //获取相应
                httpResp = (HttpWebResponse)httpReq.GetResponse();
                Stream respStream = httpResp.GetResponseStream();
                //定义一个Stream变量
                stream = new FileStream(updateFile, FileMode.Create);
                //读取相应，保存byteRead读取的字节数
                byteRead = respStream.Read(data, 0, data.Length);
                while (byteRead > 0)
                {
                    // Pending window messages are processed between blocks, because Main calls
                    // this synchronously on the window thread.
                    Application.DoEvents();
                    //保存下载数据到下载文件
                    stream.Write(data, 0, byteRead);
                    //继续读取远程文件字节
                    byteRead = respStream.Read(data, 0, data.Length);

                }
                //关闭文件流
                stream.Close();
                //关闭远程链接
                respStream.Close();
                // The file stream is closed here and again in finally; a second Close on a stream
                // does nothing.
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                //下载失败时也关闭文件流和远程链接
                if (stream != null)
                {
                    stream.Close();
                }
                if (httpResp != null)
                {
                    httpResp.Close();
                }
            }

        }
    }
}
