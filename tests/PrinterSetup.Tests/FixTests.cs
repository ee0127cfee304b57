/*
 * Drives the repair view on a shown MainForm, with a StandIn SNMP agent listening on port 9100.
 * The view's printer list fails to load because WMI is absent, so the test adds a private row by
 * reflection and calls RenderRows to list it. The test then covers four cases: a spooler restart
 * that keeps the window open until it ends, a connection check on that row, a test page refused
 * because of a quote in the printer name, and the list-load failure itself. TestUi.Answering
 * returns the messages shown during each action, in the order they appeared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrinterSetup.Tests
{
    public class FixTests
    {
        [Fact]
        public void PrinterListSpoolerResetAndConnectionCheckOfAStandInPrinter()
        {
            using (new StandIn("127.0.0.11", 9100, "stubs/snmp_agent.py 127.0.0.11 \"SINDOH D450\""))
            using (MainForm shell = new MainForm())
            {
                shell.Show();
                shell.OpenFix();
                FixView fix = TestUi.All<FixView>(shell).Single();
                Label info = TestUi.Field<Label>(fix, "lblInfo");
                Assert.True(TestUi.WaitFor(() => info.Text.StartsWith("목록을 읽지 못했어요: ")), info.Text);  // WMI is Windows'

                // The window does not close while the spooler restarts.
                List<string> reset = TestUi.Answering(delegate
                {
                    // The restart is confirmed, the window is asked to close while the restart
                    // runs, and the test then waits until the button is back on and the status no
                    // longer starts with the restart's in-progress text.
                    TestUi.Click(TestUi.Field<Button>(fix, "btnSpool"));
                    shell.Close();
                    TestUi.WaitFor(() => TestUi.Field<Button>(fix, "btnSpool").Enabled && !info.Text.StartsWith("인쇄 서비스를"));
                }, null, DialogResult.Yes);
                // The message shown first is not checked. The second is the refusal to close
                // mid-operation; the third is the restart failure, since no spooler is present.
                Assert.Equal("작업이 진행 중이에요. 끝난 뒤에 닫아 주세요.", reset[1]);
                Assert.StartsWith("다시 시작하지 못했어요: ", reset[2]);
                // Close was cancelled while busy, so the form still exists after the restart ends.
                Assert.False(shell.IsDisposed);
                Assert.True(TestUi.WaitFor(() => TestUi.Field<Button>(fix, "btnRefresh").Enabled));

                // PrinterRow is a private nested type, so it is created by reflection and its
                // public Name and Host fields are set the same way.
                object row = Activator.CreateInstance(typeof(FixView).GetNestedType("PrinterRow", System.Reflection.BindingFlags.NonPublic));
                row.GetType().GetField("Name").SetValue(row, "SINDOH D450 PCL6");
                row.GetType().GetField("Host").SetValue(row, "127.0.0.11");
                TestUi.Field<IList>(fix, "allRows").Add(row);
                TestUi.Call(fix, "RenderRows");
                TestUi.Field<ListView>(fix, "lv").Items[0].Selected = true;
                // Single requires the check to show exactly one message, which carries the whole
                // report.
                string check = TestUi.Answering(delegate
                {
                    TestUi.Click(TestUi.Field<Button>(fix, "btnCheck"));
                    TestUi.WaitFor(() => TestUi.Field<Button>(fix, "btnCheck").Enabled);
                }).Single();
                // The port line passes because the StandIn listens on 9100, and the model line
                // shows the name the agent reported.
                Assert.Contains("인쇄 포트(9100): ✔ 정상", check);
                Assert.Contains("복합기 모델: SINDOH D450", check);
                Assert.Contains("연결은 정상이에요.", check);

                // A '"' in the name would break the test page's command line.
                row.GetType().GetField("Name").SetValue(row, "SINDOH \"D450\"");
                // The row is the same object, so RenderRows and a fresh selection are all that is
                // needed to act on the new name.
                TestUi.Call(fix, "RenderRows");
                TestUi.Field<ListView>(fix, "lv").Items[0].Selected = true;
                Assert.Equal("프린터 이름을 확인하세요.", TestUi.Answering(() => TestUi.Click(TestUi.Field<Button>(fix, "btnTest"))).Single());
            }
        }
    }
}
