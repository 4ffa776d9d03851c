/*
 * Starts the Main window against a prepared list file and checks, by reloading gwServer.xml after
 * each step, that gateway and interface changes made through TransfData and the context menu are
 * saved. The tests cover adding two gateways (each expected to bring ETH, RS485 and RS232
 * interface rows), renaming, and deleting through tsmiDelete. They also cover moving an interface
 * to another COM port, which should move its /tmp link and survive a restart, and refusing an add
 * whose serial number is already listed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace gwServer.Tests
{
    public class ListTests
    {
        //gwServer.xml中某类元素的某字段，逐行以逗号相连
        private static String Saved(String element, String field)
        {
            // A field missing from an element gives null, which String.Join writes as empty. For
            // example, three interfaces where only the middle one has com COM8 give ",COM8,".
            return String.Join(",", XDocument.Load(RunningMain.ListFile).Root.Elements(element).Select(e => (String)e.Element(field)));
        }

        [Fact]
        public void AddRenameAndDeleteAreSaved()
        {
            using (RunningMain run = new RunningMain(null))
            {
                // Do runs the call on the form thread and waits for it, so the assertions that
                // follow expect the save to have finished inside TransfData.
                run.Do(() => run.Form.TransfData(transfType.ADD_GATEWAY, new String[] { "A1", "SN001" }));
                run.Do(() => run.Form.TransfData(transfType.ADD_GATEWAY, new String[] { "B2", "SN002" }));
                Assert.Equal("SN001,SN001,SN001,SN002,SN002,SN002", Saved("interface", "gwSN"));
                Assert.Equal("ETH,RS485,RS232,ETH,RS485,RS232", Saved("interface", "name"));
                // The values are in EditForm's gateway order (name, serial number), so this
                // renames SN001 and leaves B2 unchanged.
                run.Do(() => run.Form.TransfData(transfType.EDIT_GATEWAY, new String[] { "Line 1", "SN001" }));
                Assert.Equal("Line 1,B2", Saved("gateway", "name"));
                run.Do(() =>
                {
                    // Row 1 is B2/SN002. Setting CurrentCell selects it so the menu's delete acts
                    // on it. Its gateway and all three of its interfaces are expected to go.
                    run.Form.dgvGateway.CurrentCell = run.Form.dgvGateway.Rows[1].Cells["SN"];
                    run.Form.tsmiDelete.PerformClick();
                });
                Assert.Equal("SN001", Saved("gateway", "SN"));
                Assert.Equal("SN001,SN001,SN001", Saved("interface", "gwSN"));
                Assert.False(run.Ui(() => run.Form.mGatewayList.ContainsKey("SN002")));
            }
        }

        [Fact]
        public void ComChangeMovesThePortAndSurvivesRestart()
        {
            // List("", "") gives SN001 with no COM names. The edit passes type "1" and name RS485,
            // so it targets the second interface.
            using (RunningMain run = new RunningMain(RunningMain.List("", "")))
            {
                run.Do(() => run.Form.TransfData(transfType.EDIT_INTERFACE, new String[] { "SN001", "1", "RS485", "COM7" }));
                Assert.True(File.Exists("/tmp/COM7"));
                run.Do(() => run.Form.TransfData(transfType.EDIT_INTERFACE, new String[] { "SN001", "1", "RS485", "COM8" }));
                Assert.False(File.Exists("/tmp/COM7"));
                Assert.True(File.Exists("/tmp/COM8"));
                Assert.Equal(",COM8,", Saved("interface", "com"));
            }
            // By now Dispose has closed the form, so the port's link is expected to be removed.
            Assert.False(File.Exists("/tmp/COM8"));
            // A new form started from the saved file should recreate the COM8 port from the com
            // field alone.
            using (RunningMain run = new RunningMain(File.ReadAllText(RunningMain.ListFile)))
            {
                Assert.True(File.Exists("/tmp/COM8"));
            }
        }

        [Fact]
        public void ListedSnIsRefused()
        {
            using (RunningMain run = new RunningMain(RunningMain.List("", "")))
            {
                // SN001 is already in the list, so the add is expected only to log the refusal,
                // leaving 1 gateway and 3 interface rows.
                run.Do(() => run.Form.TransfData(transfType.ADD_GATEWAY, new String[] { "X", "SN001" }));
                Assert.Contains("网关【SN001】已存在", run.LogText);
                Assert.Equal(1, run.Ui(() => run.Form.mGatewayDT.Rows.Count));
                Assert.Equal(3, run.Ui(() => run.Form.mInterfaceDT.Rows.Count));
            }
        }
    }
}
