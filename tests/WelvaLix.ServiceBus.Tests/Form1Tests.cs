/*
 * MonitorFixture runs Form1 the way the Monitor does, on a background STA thread under
 * Application.Run, and blocks until the window is shown. xUnit builds it once for all Form1Tests
 * and disposes it after the last test, closing the bus, the sink's receiver and the form. The
 * tests reach Form1's private controls and click handlers by reflection and run every call on the
 * form's thread through Invoke, then check the result list box and the logger tree. Each test puts
 * back what it changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using ServiceBusWinTester;
using WelvaLix.ServiceBus.Messages;
using Xunit;

namespace WelvaLix.ServiceBus.Tests
{
	// The Monitor as Main creates it: Form1 made and run by Application.Run on its own STA thread; Form1Tests is its only user,
	// as a second Form1 cannot open WinFormSink while this one holds it.
	public class MonitorFixture : IDisposable
	{
		public Form1 Form;
		private Thread _thread;

		public MonitorFixture()
		{
			ManualResetEvent shown = new ManualResetEvent(false);
			_thread = new Thread(() =>
			{
				// The form is created on the thread that runs its message loop, so every touch of
				// its controls from the tests goes through Invoke.
				Form = new Form1();
				Form.Shown += (s, e) => shown.Set();
				Application.Run(Form);
			});
			_thread.SetApartmentState(ApartmentState.STA);
			_thread.IsBackground = true;
			_thread.Start();
			if (!shown.WaitOne(30000))
				throw new TimeoutException("The Monitor's window did not open");
		}

		public void Dispose()
		{
			// An exception from Close is dropped so that the sink's receiver is still removed and
			// the form still closed.
			try { ServiceBus.Close(); } catch (Exception) { }
			SoapReceivers.Remove(new EndpointReference(new Uri("soap.tcp://localhost:8888/WinFormSink")));
			// Close has to run on the UI thread; it ends Application.Run, which lets Join return
			// within its 10 s limit.
			Form.Invoke(new MethodInvoker(Form.Close));
			_thread.Join(10000);
		}
	}

	public class Form1Tests : IClassFixture<MonitorFixture>
	{
		private Form1 _form;

		public Form1Tests(MonitorFixture fixture)
		{
			_form = fixture.Form;
			Ui(() => Field<ListBox>("listBoxResult").Items.Clear());
		}

		/// <summary>
		/// Invoke runs the delegate on the UI thread, waits for it and returns its result; an
		/// exception thrown inside comes back to the test.
		/// </summary>
		private T Ui<T>(Func<T> f) { return (T)_form.Invoke(f); }
		private void Ui(System.Action a) { _form.Invoke(a); }
		/// <summary>
		/// A field name that doesn't exist makes GetField return null, and this line then throws
		/// NullReferenceException.
		/// </summary>
		private T Field<T>(string name) { return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form); }
		/// <summary>
		/// Handlers get a null sender and EventArgs.Empty. This must already run on the UI thread,
		/// which Click ensures.
		/// </summary>
		private void Call(string handler) { typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { null, EventArgs.Empty }); }
		private void Click(string handler) { Ui(() => Call(handler)); }
		private void Key(string key) { Ui(() => Field<ComboBox>("comboBoxRefKey").Text = key); }
		private string[] Lines() { return Ui(() => Field<ListBox>("listBoxResult").Items.Cast<object>().Select(o => o.ToString()).ToArray()); }

		// The log lines (children of the root "Logger") that contain the text; the Monitor adds them under lock(tv) until the tree has a handle
		private TreeNode[] LogNodes(string text)
		{
			return Ui(() => { TreeView tv = Field<TreeView>("treeViewLogger"); lock (tv) return tv.Nodes[0].Nodes.Cast<TreeNode>().Where(n => n.Text.Contains(text)).ToArray(); });
		}

		private int Logged(string text) { return LogNodes(text).Length; }

		private static void WaitFor(Func<bool> condition, string what)
		{
			// Polls every 50 ms for up to 10 s and fails the test with a message naming what was
			// awaited.
			for (DateTime end = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(50))
				Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
		}

		private void WaitForLine(string text) { WaitFor(() => Lines().Any(l => l.Contains(text)), "the line " + text); }

		[Fact]
		public void WindowOpens_LoggerShowsTheBoot_ComboListsTheReferences()
		{
			TabControl tabs = Field<TabControl>("tabControlSB");
			// Shows the Logger tab while the boot's line is awaited; the finally returns to the
			// first tab even when the wait fails.
			Ui(() => tabs.SelectedTab = Field<TabPage>("tabPageLogger"));
			try
			{
				WaitFor(() => Logged("Bootstrapper::Service  \"Done\"") > 0, "the boot's log");
				Assert.Equal("Logger", Ui(() => Field<TreeView>("treeViewLogger").Nodes[0].Text));
			}
			finally
			{
				Ui(() => tabs.SelectedIndex = 0);
			}
			string[] keys = Ui(() => Field<ComboBox>("comboBoxRefKey").Items.Cast<object>().Select(o => o.ToString()).ToArray());
			Assert.Contains("rksb:SendMessage.Test", keys);
			Assert.Contains("rksb:Service.WinFormSink", keys);
			Assert.Contains("rksb:EventTo.Logger", keys);
		}

		[Fact]
		public void GetGetAllAndRemoveAReference()
		{
			Key("rksb:SendMessage.Test");
			Click("buttonGetReference_Click");
			Assert.Contains(Lines(), l => l.Contains("Hello ServiceBus"));
			Click("buttonGetAllReferences_Click");
			Assert.Contains("=========== References ===========", Lines());
			Assert.Contains(Lines(), l => l.Contains("Hello EventSink"));

			const string key = "rksb:SendMessage.Notify";
			// References outlives this test, so the removed entry is put back in the finally.
			object element = ServiceBus.References[key];
			try
			{
				Ui(() => Field<ListBox>("listBoxResult").Items.Clear());
				Key(key);
				Click("buttonRemoveReference_Click");
				Assert.Contains(Lines(), l => l.Contains("Hello EventSink"));
				Assert.Null(ServiceBus.References[key]);
				Click("buttonRemoveReference_Click");
				Assert.Equal("No reference in the KnowledgeBase", Lines().Last());
			}
			finally
			{
				ServiceBus.References[key] = element;
			}
		}

		[Fact]
		public void SendRequest_ToItsOwnEprAndToATypedEpr()
		{
			CheckBox own = Field<CheckBox>("checkBoxSelectSB");
			Click("buttonOpen_Click");
			try
			{
				Assert.Contains("Services have been opened.", Lines());
				// The counts are taken before sending, so the waits below look for a new line
				// rather than one left by earlier tests.
				int echo = Logged("EchoService::Receive"), manager = Logged("ServiceBusManager::Receive");
				Key("rksb:SendMessage.Test");
				Click("buttonSendRequest_Click");
				WaitFor(() => Logged("EchoService::Receive") > echo, "EchoService's log");
				// With the checkbox cleared, the request goes to the address in the text box
				// instead of the reference's own Epr.
				Ui(() => { own.Checked = false; Field<TextBox>("textBoxEpr").Text = "soap.tcp://localhost:8888/ServiceBusManager"; });
				Click("buttonSendRequest_Click");
				WaitFor(() => Logged("ServiceBusManager::Receive") > manager, "ServiceBusManager's log");
				Key("");
				Click("buttonSendRequest_Click");
				Assert.Contains("The SendMessage reference is null", Lines());
			}
			finally
			{
				// Restores the checkbox and key and closes the services, so later tests start with
				// them closed.
				Ui(() => own.Checked = true);
				Key("rksb:SendMessage.Test");
				Click("buttonClose_Click");
			}
		}

		[Fact]
		public void SendRequestResponse_ShowsEchoServicesResponse()
		{
			Click("buttonOpen_Click");
			try
			{
				Key("rksb:SendMessage.Test");
				Click("buttonSendRequestResponse_Click");
				WaitForLine("Echo: Hello ServiceBus");
			}
			finally
			{
				Click("buttonClose_Click");
			}
		}

		[Fact]
		public void OpenCloseAndGetReceivers()
		{
			Click("buttonOpen_Click");
			try
			{
				Click("buttonRegistered_Click");
				Assert.Contains(Lines(), l => l.StartsWith("Service = EchoService,  mode=Singleton, Epr=soap.tcp://localhost:8888/EchoService"));
				Assert.Contains(Lines(), l => l.StartsWith("Service = EventSink,  mode=SingleCall, Epr=soap.tcp://localhost:8888/EventSink"));
			}
			finally
			{
				Click("buttonClose_Click");
			}
			Ui(() => Field<ListBox>("listBoxResult").Items.Clear());
			Click("buttonRegistered_Click");
			string[] receivers = Lines().Where(l => l.StartsWith("Service = ")).ToArray();
			Assert.Equal(new[] { "Service = WinFormSink,  mode=Singleton, Epr=soap.tcp://localhost:8888/WinFormSink" }, receivers);
		}

		[Fact]
		public void LoggerTab_ClearAll_DoubleClick_Colours()
		{
			// The guid makes the texts unique, so Single finds exactly the two lines added here.
			string id = Guid.NewGuid().ToString();
			foreach (Severity severity in new[] { Severity.Error, Severity.Warning })
			{
				MessageBody body = new MessageBody();
				body.Add(new LogMessage(severity, Category.Service, "Form1Tests", "Form1Tests", null, null, 1, id, new SoapEnvelope().Envelope));
				SoapEnvelope envelope = new SoapEnvelope();
				envelope.SetBodyObject(body);
				// OnLogger is called directly from the test thread, as if the envelope had come in
				// from the transport.
				_form.OnLogger(envelope);
			}
			TreeNode error = LogNodes("Error.1  Form1Tests::Service  \"" + id).Single();
			TreeNode warning = LogNodes("Warning.1  Form1Tests::Service  \"" + id).Single();
			Assert.Equal(Color.Red, Ui(() => error.ForeColor));
			Assert.Equal(Color.DarkOrange, Ui(() => warning.ForeColor));

			TreeView tv = Field<TreeView>("treeViewLogger");
			Ui(() => tv.SelectedNode = error);
			Click("treeViewLogger_DoubleClick");
			// The double-click expands every child of the selected line's first child node.
			Assert.True(Ui(() => error.Nodes[0].Nodes.Count > 0 && error.Nodes[0].Nodes.Cast<TreeNode>().All(n => n.IsExpanded)));

			// ClearAll, seen and undone in one go on the UI thread, so that the other log lines come back
			string[] cleared = Ui(() =>
			{
				// Takes the same lock the Monitor takes to add lines, so no line lands between the
				// clear and the restore.
				lock (tv)
				{
					TreeNode old = tv.Nodes[0];
					TreeNode[] kept = old.Nodes.Cast<TreeNode>().Where(n => n != error && n != warning).ToArray();
					Call("menuItemLoggerClearAll_Click");
					string[] seen = tv.Nodes.Cast<TreeNode>().Select(n => n.Text + "/" + n.Nodes.Count).ToArray();
					// The kept lines leave the old root first, since a TreeNode still in a tree
					// can't be added again; this also works if ClearAll kept the same root.
					old.Nodes.Clear();
					tv.Nodes[0].Nodes.AddRange(kept);
					return seen;
				}
			});
			Assert.Equal(new[] { "Logger/0" }, cleared);

			Click("buttonGetReference_Click");
			Assert.NotEmpty(Lines());
			Click("menuItemReferencesClearAll_Click");
			Assert.Empty(Lines());
		}

		[Fact]
		public void ConfigFile_StartsNotepadWithTheConfigFile()
		{
			string dir = Path.Combine(Path.GetTempPath(), "notepad-" + Guid.NewGuid().ToString("N"));
			string args = Path.Combine(dir, "args.txt"), path = Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(dir);
			try
			{
				string notepad = Path.Combine(dir, "notepad.exe");
				// The fake notepad.exe is a shell script that writes its arguments to a .tmp file
				// and then renames it, so args.txt only ever appears complete.
				File.WriteAllText(notepad, "#!/bin/sh\necho \"$*\" > \"" + args + ".tmp\" && mv \"" + args + ".tmp\" \"" + args + "\"\n");
				Process.Start("chmod", "+x \"" + notepad + "\"").WaitForExit();
				// Putting the folder first on PATH makes the handler start this script; the
				// finally restores PATH.
				Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
				Click("buttonConfigFile_Click");
				WaitFor(() => File.Exists(args), "notepad.exe to start");
				Assert.Equal(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, File.ReadAllText(args).Trim());
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
				Directory.Delete(dir, true);
			}
		}
	}
}
