/*
 * A desktop monitor for a service bus. The constructor loads the "main" configuration and opens a
 * sink processor whose wire delegate feeds log envelopes into the Logger tree. It then boots the
 * bus and fills the reference key list. Buttons read, list and remove XML references, send a
 * request or request-response built from the chosen reference on a thread-pool thread, and open,
 * close, reboot or list the local receivers. All text output goes through AddXmlFormattedTextToLB,
 * which moves to the list box's thread when needed, and failures are caught and shown as messages
 * through GetErrorMessage instead of being rethrown.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.Remoting.Messaging;

using WelvaLix.ServiceBus;
using WelvaLix.ServiceBus.Util;
using WelvaLix.ServiceBus.Messages;
using WelvaLix.ServiceBus.Configuration;


using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Messaging;
using Microsoft.Web.Services2.Xml;

namespace ServiceBusWinTester
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.ListBox listBoxResult;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button buttonSendRequest;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button buttonReBoot;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.Button buttonRegistered;
		private System.Windows.Forms.Button buttonOpen;
		private System.Windows.Forms.Button buttonConfigFile;
		/// <summary>
		/// Cap on entries in the result list; once the count is above it, the oldest entry is
		/// dropped before new text is appended, at most one removal per call.
		/// </summary>
		private int m_MaxNumberOfLBItems = 10000;

		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonGetReference;
		private System.Windows.Forms.Button buttonGetAllReferences;
		private System.Windows.Forms.Button buttonRemoveReference;
		private System.Windows.Forms.Button buttonOpen1;
		private System.Windows.Forms.ListBox listBox1;
		private System.Windows.Forms.Button buttonSendRequestResponse;
		private System.Windows.Forms.TabPage tabPageReferences;
		private System.Windows.Forms.TabPage tabPageLogger;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.ComboBox comboBoxRefKey;
		private System.Windows.Forms.ContextMenu contextMenuLogger;
		private System.Windows.Forms.MenuItem menuItemLoggerClearAll;
		private System.Windows.Forms.ContextMenu contextMenuReferences;
		private System.Windows.Forms.MenuItem menuItemReferencesClearAll;
		private System.Windows.Forms.TreeView treeViewLogger;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox checkBoxSelectSB;
		private System.Windows.Forms.TextBox textBoxEpr;
		private System.Windows.Forms.TabControl tabControlSB;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Setup order matters: Load comes before ServiceBus.References is queried for the sink's
		/// config element, and the sink is wired and opened before Boot runs with the same
		/// configuration name.
		/// </summary>
		public Form1()
		{
			InitializeComponent();

			try
			{
				ServiceBus.Load("main");

				WinFormSink winformSink = new WinFormSink(ServiceBus.References.GetXmlElement("Service", "WinFormSink"));
				// ProcessMessage calls Wire asynchronously, so subscribing OnLogger routes each
				// envelope this sink receives into the Logger tree.
				winformSink.Config.Wire+=new DelegateProcessMessage(OnLogger);
				winformSink.Open();

				ServiceBus.Boot("main");
				LoadComboBoxKeys();
			}
			catch(Exception ex )
			{
				// A failure anywhere in load, sink setup or boot is reported in the result list
				// and the form still opens; steps after the failing one, including
				// LoadComboBoxKeys, are skipped.
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}	
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.tabControlSB = new System.Windows.Forms.TabControl();
			this.tabPageReferences = new System.Windows.Forms.TabPage();
			this.panel3 = new System.Windows.Forms.Panel();
			this.listBoxResult = new System.Windows.Forms.ListBox();
			this.contextMenuReferences = new System.Windows.Forms.ContextMenu();
			this.menuItemReferencesClearAll = new System.Windows.Forms.MenuItem();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.comboBoxRefKey = new System.Windows.Forms.ComboBox();
			this.buttonGetReference = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.buttonGetAllReferences = new System.Windows.Forms.Button();
			this.buttonRemoveReference = new System.Windows.Forms.Button();
			this.tabPageLogger = new System.Windows.Forms.TabPage();
			this.treeViewLogger = new System.Windows.Forms.TreeView();
			this.contextMenuLogger = new System.Windows.Forms.ContextMenu();
			this.menuItemLoggerClearAll = new System.Windows.Forms.MenuItem();
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.buttonSendRequestResponse = new System.Windows.Forms.Button();
			this.buttonSendRequest = new System.Windows.Forms.Button();
			this.textBoxEpr = new System.Windows.Forms.TextBox();
			this.checkBoxSelectSB = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.buttonOpen1 = new System.Windows.Forms.Button();
			this.buttonClose = new System.Windows.Forms.Button();
			this.buttonConfigFile = new System.Windows.Forms.Button();
			this.buttonRegistered = new System.Windows.Forms.Button();
			this.buttonReBoot = new System.Windows.Forms.Button();
			this.buttonOpen = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.tabControlSB.SuspendLayout();
			this.tabPageReferences.SuspendLayout();
			this.panel3.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.tabPageLogger.SuspendLayout();
			this.panel2.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.panel1.Controls.Add(this.tabControlSB);
			this.panel1.Controls.Add(this.listBox1);
			this.panel1.Location = new System.Drawing.Point(4, 4);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(674, 290);
			this.panel1.TabIndex = 0;
			// 
			// tabControlSB
			// 
			this.tabControlSB.Alignment = System.Windows.Forms.TabAlignment.Bottom;
			this.tabControlSB.Controls.Add(this.tabPageReferences);
			this.tabControlSB.Controls.Add(this.tabPageLogger);
			this.tabControlSB.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControlSB.Location = new System.Drawing.Point(0, 0);
			this.tabControlSB.Name = "tabControlSB";
			this.tabControlSB.SelectedIndex = 0;
			this.tabControlSB.Size = new System.Drawing.Size(674, 290);
			this.tabControlSB.TabIndex = 2;
			// 
			// tabPageReferences
			// 
			this.tabPageReferences.Controls.Add(this.panel3);
			this.tabPageReferences.Controls.Add(this.groupBox1);
			this.tabPageReferences.Location = new System.Drawing.Point(4, 4);
			this.tabPageReferences.Name = "tabPageReferences";
			this.tabPageReferences.Size = new System.Drawing.Size(666, 264);
			this.tabPageReferences.TabIndex = 0;
			this.tabPageReferences.Text = "References";
			// 
			// panel3
			// 
			this.panel3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.panel3.Controls.Add(this.listBoxResult);
			this.panel3.Location = new System.Drawing.Point(0, 0);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(666, 188);
			this.panel3.TabIndex = 1;
			// 
			// listBoxResult
			// 
			this.listBoxResult.ContextMenu = this.contextMenuReferences;
			this.listBoxResult.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listBoxResult.HorizontalExtent = 5000;
			this.listBoxResult.HorizontalScrollbar = true;
			this.listBoxResult.Location = new System.Drawing.Point(0, 0);
			this.listBoxResult.Name = "listBoxResult";
			this.listBoxResult.Size = new System.Drawing.Size(666, 186);
			this.listBoxResult.TabIndex = 0;
			// 
			// contextMenuReferences
			// 
			this.contextMenuReferences.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								   this.menuItemReferencesClearAll});
			// 
			// menuItemReferencesClearAll
			// 
			this.menuItemReferencesClearAll.Index = 0;
			this.menuItemReferencesClearAll.Text = "ClearAll";
			this.menuItemReferencesClearAll.Click += new System.EventHandler(this.menuItemReferencesClearAll_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.groupBox1.Controls.Add(this.comboBoxRefKey);
			this.groupBox1.Controls.Add(this.buttonGetReference);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.buttonGetAllReferences);
			this.groupBox1.Controls.Add(this.buttonRemoveReference);
			this.groupBox1.Location = new System.Drawing.Point(0, 196);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(666, 56);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Local KnowledgeBase";
			// 
			// comboBoxRefKey
			// 
			this.comboBoxRefKey.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.comboBoxRefKey.Location = new System.Drawing.Point(68, 26);
			this.comboBoxRefKey.Name = "comboBoxRefKey";
			this.comboBoxRefKey.Size = new System.Drawing.Size(418, 21);
			this.comboBoxRefKey.Sorted = true;
			this.comboBoxRefKey.TabIndex = 7;
			this.comboBoxRefKey.Text = "rksb:SendMessage.Test";
			// 
			// buttonGetReference
			// 
			this.buttonGetReference.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonGetReference.Location = new System.Drawing.Point(490, 28);
			this.buttonGetReference.Name = "buttonGetReference";
			this.buttonGetReference.Size = new System.Drawing.Size(54, 22);
			this.buttonGetReference.TabIndex = 6;
			this.buttonGetReference.Text = "Get";
			this.buttonGetReference.Click += new System.EventHandler(this.buttonGetReference_Click);
			// 
			// label2
			// 
			this.label2.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.label2.Location = new System.Drawing.Point(6, 28);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(66, 20);
			this.label2.TabIndex = 5;
			this.label2.Text = "Reference:";
			// 
			// buttonGetAllReferences
			// 
			this.buttonGetAllReferences.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonGetAllReferences.Location = new System.Drawing.Point(550, 28);
			this.buttonGetAllReferences.Name = "buttonGetAllReferences";
			this.buttonGetAllReferences.Size = new System.Drawing.Size(54, 22);
			this.buttonGetAllReferences.TabIndex = 6;
			this.buttonGetAllReferences.Text = "GetAll";
			this.buttonGetAllReferences.Click += new System.EventHandler(this.buttonGetAllReferences_Click);
			// 
			// buttonRemoveReference
			// 
			this.buttonRemoveReference.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonRemoveReference.Location = new System.Drawing.Point(608, 28);
			this.buttonRemoveReference.Name = "buttonRemoveReference";
			this.buttonRemoveReference.Size = new System.Drawing.Size(54, 22);
			this.buttonRemoveReference.TabIndex = 6;
			this.buttonRemoveReference.Text = "Remove";
			this.buttonRemoveReference.Click += new System.EventHandler(this.buttonRemoveReference_Click);
			// 
			// tabPageLogger
			// 
			this.tabPageLogger.Controls.Add(this.treeViewLogger);
			this.tabPageLogger.Location = new System.Drawing.Point(4, 4);
			this.tabPageLogger.Name = "tabPageLogger";
			this.tabPageLogger.Size = new System.Drawing.Size(666, 264);
			this.tabPageLogger.TabIndex = 1;
			this.tabPageLogger.Text = "Logger";
			// 
			// treeViewLogger
			// 
			this.treeViewLogger.ContextMenu = this.contextMenuLogger;
			this.treeViewLogger.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeViewLogger.ImageIndex = -1;
			this.treeViewLogger.Location = new System.Drawing.Point(0, 0);
			this.treeViewLogger.Name = "treeViewLogger";
			this.treeViewLogger.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
																					   new System.Windows.Forms.TreeNode("Logger")});
			this.treeViewLogger.SelectedImageIndex = -1;
			this.treeViewLogger.Size = new System.Drawing.Size(666, 264);
			this.treeViewLogger.TabIndex = 2;
			this.treeViewLogger.DoubleClick += new System.EventHandler(this.treeViewLogger_DoubleClick);
			// 
			// contextMenuLogger
			// 
			this.contextMenuLogger.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							  this.menuItemLoggerClearAll});
			// 
			// menuItemLoggerClearAll
			// 
			this.menuItemLoggerClearAll.Index = 0;
			this.menuItemLoggerClearAll.Text = "ClearAll";
			this.menuItemLoggerClearAll.Click += new System.EventHandler(this.menuItemLoggerClearAll_Click);
			// 
			// listBox1
			// 
			this.listBox1.Location = new System.Drawing.Point(260, 234);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(2, 4);
			this.listBox1.TabIndex = 1;
			// 
			// panel2
			// 
			this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.panel2.Controls.Add(this.groupBox2);
			this.panel2.Controls.Add(this.groupBox3);
			this.panel2.Location = new System.Drawing.Point(2, 304);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(672, 70);
			this.panel2.TabIndex = 1;
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.groupBox2.Controls.Add(this.buttonSendRequestResponse);
			this.groupBox2.Controls.Add(this.buttonSendRequest);
			this.groupBox2.Controls.Add(this.textBoxEpr);
			this.groupBox2.Controls.Add(this.checkBoxSelectSB);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Location = new System.Drawing.Point(4, -2);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(460, 64);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "SendMessage to Epr";
			// 
			// buttonSendRequestResponse
			// 
			this.buttonSendRequestResponse.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonSendRequestResponse.Location = new System.Drawing.Point(324, 38);
			this.buttonSendRequestResponse.Name = "buttonSendRequestResponse";
			this.buttonSendRequestResponse.Size = new System.Drawing.Size(132, 22);
			this.buttonSendRequestResponse.TabIndex = 4;
			this.buttonSendRequestResponse.Text = "SendRequestResponse";
			this.buttonSendRequestResponse.Click += new System.EventHandler(this.buttonSendRequestResponse_Click);
			// 
			// buttonSendRequest
			// 
			this.buttonSendRequest.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonSendRequest.Location = new System.Drawing.Point(220, 38);
			this.buttonSendRequest.Name = "buttonSendRequest";
			this.buttonSendRequest.Size = new System.Drawing.Size(100, 22);
			this.buttonSendRequest.TabIndex = 4;
			this.buttonSendRequest.Text = "SendRequest";
			this.buttonSendRequest.Click += new System.EventHandler(this.buttonSendRequest_Click);
			// 
			// textBoxEpr
			// 
			this.textBoxEpr.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.textBoxEpr.Location = new System.Drawing.Point(52, 14);
			this.textBoxEpr.Name = "textBoxEpr";
			this.textBoxEpr.ReadOnly = true;
			this.textBoxEpr.Size = new System.Drawing.Size(402, 20);
			this.textBoxEpr.TabIndex = 8;
			this.textBoxEpr.Text = "soap.tcp://localhost:8888/ServiceBusManager";
			// 
			// checkBoxSelectSB
			// 
			this.checkBoxSelectSB.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.checkBoxSelectSB.Checked = true;
			this.checkBoxSelectSB.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxSelectSB.Location = new System.Drawing.Point(4, 14);
			this.checkBoxSelectSB.Name = "checkBoxSelectSB";
			this.checkBoxSelectSB.Size = new System.Drawing.Size(16, 18);
			this.checkBoxSelectSB.TabIndex = 7;
			this.checkBoxSelectSB.CheckedChanged += new System.EventHandler(this.checkBoxSelectSB_CheckedChanged);
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.label1.Location = new System.Drawing.Point(22, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(30, 18);
			this.label1.TabIndex = 6;
			this.label1.Text = "Epr:";
			// 
			// groupBox3
			// 
			this.groupBox3.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.groupBox3.Controls.Add(this.buttonOpen1);
			this.groupBox3.Controls.Add(this.buttonClose);
			this.groupBox3.Controls.Add(this.buttonConfigFile);
			this.groupBox3.Controls.Add(this.buttonRegistered);
			this.groupBox3.Controls.Add(this.buttonReBoot);
			this.groupBox3.Location = new System.Drawing.Point(468, -2);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(200, 64);
			this.groupBox3.TabIndex = 2;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Local ServiceBus";
			// 
			// buttonOpen1
			// 
			this.buttonOpen1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonOpen1.Location = new System.Drawing.Point(10, 16);
			this.buttonOpen1.Name = "buttonOpen1";
			this.buttonOpen1.Size = new System.Drawing.Size(54, 20);
			this.buttonOpen1.TabIndex = 0;
			this.buttonOpen1.Text = "Open";
			this.buttonOpen1.Click += new System.EventHandler(this.buttonOpen_Click);
			// 
			// buttonClose
			// 
			this.buttonClose.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonClose.Location = new System.Drawing.Point(68, 16);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(54, 20);
			this.buttonClose.TabIndex = 0;
			this.buttonClose.Text = "Close";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// buttonConfigFile
			// 
			this.buttonConfigFile.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonConfigFile.Location = new System.Drawing.Point(126, 16);
			this.buttonConfigFile.Name = "buttonConfigFile";
			this.buttonConfigFile.Size = new System.Drawing.Size(68, 20);
			this.buttonConfigFile.TabIndex = 0;
			this.buttonConfigFile.Text = "ConfigFile";
			this.buttonConfigFile.Click += new System.EventHandler(this.buttonConfigFile_Click);
			// 
			// buttonRegistered
			// 
			this.buttonRegistered.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonRegistered.Location = new System.Drawing.Point(10, 38);
			this.buttonRegistered.Name = "buttonRegistered";
			this.buttonRegistered.Size = new System.Drawing.Size(112, 22);
			this.buttonRegistered.TabIndex = 0;
			this.buttonRegistered.Text = "GetReceivers";
			this.buttonRegistered.Click += new System.EventHandler(this.buttonRegistered_Click);
			// 
			// buttonReBoot
			// 
			this.buttonReBoot.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.buttonReBoot.Location = new System.Drawing.Point(126, 38);
			this.buttonReBoot.Name = "buttonReBoot";
			this.buttonReBoot.Size = new System.Drawing.Size(68, 22);
			this.buttonReBoot.TabIndex = 0;
			this.buttonReBoot.Text = "ReBoot";
			this.buttonReBoot.Visible = false;
			this.buttonReBoot.Click += new System.EventHandler(this.buttonReBoot_Click);
			// 
			// buttonOpen
			// 
			this.buttonOpen.Location = new System.Drawing.Point(0, 0);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.TabIndex = 0;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(680, 376);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.MinimumSize = new System.Drawing.Size(520, 410);
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ServiceBus Monitor (support@mail.example)";
			this.panel1.ResumeLayout(false);
			this.tabControlSB.ResumeLayout(false);
			this.tabPageReferences.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.tabPageLogger.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Windows Forms requires a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}
		
		/// <summary>
		/// Shortens wrapped exception messages to the part starting at "---&gt;" and ending before
		/// the next newline. For "Outer ---&gt; Inner\n at X", pos is 6, and the result is prompt +
		/// "---&gt; Inner". With no newline after the marker, or with the marker missing or at
		/// index 0, the whole message is used. A null exception yields "null" without the prompt.
		/// </summary>
		private string GetErrorMessage(string prompt, Exception ex)
		{
			if(ex==null)return "null";
			int pos = ex.Message.IndexOf("--->");
			if(pos>0)
			{
				int lchar=ex.Message.IndexOf('\n', pos);
				return prompt+(lchar<0?ex.Message:ex.Message.Substring(pos, lchar-pos));
			}
			else 
				return prompt+ex.Message;
		}

		delegate int AddToListBox(object text);
		/// <summary>
		/// Same signature as AddXmlFormattedTextToLB so the method can re-enter itself through
		/// Control.Invoke.
		/// </summary>
		delegate void AddXmlTextToListBox(ListBox lb, string xmlstr);
		private void AddXmlFormattedTextToLB(ListBox lb, string xmlstr)
		{
			// The count is taken before the thread check but is only used on the UI-thread path.
			int i = lb.Items.Count;
			bool b = true;
			if(lb.InvokeRequired==true)
			{
				// the ListBox is changed on its own thread only: from another one, Mono's X11 driver hangs
				lb.Invoke(new AddXmlTextToListBox(AddXmlFormattedTextToLB), new object[]{lb, xmlstr});
			}
			else
			{
				// When the list has grown past m_MaxNumberOfLBItems, entry 0 (the oldest) is
				// removed before appending.
				if(i>0 && b==false) //keep the last to the same-line layout
					lb.Items.RemoveAt(i-1);
				else if(i>m_MaxNumberOfLBItems)
				{
					if(b)
						lb.Items.RemoveAt(0);
				}
				// Splitting on '\n' leaves '\r' on CRLF text, which is why each entry is trimmed
				// of trailing '\r' below.
				string[] astr = xmlstr.Split("\n".ToCharArray());
				if(astr.Length>1)
				{
					string[] astr2 = astr[1].Split(" ".ToCharArray());
					for(int j=0; j<astr2.Length; j++)
					{
						if(astr2[j]!=null && astr2[j].Length!=0)
							lb.SelectedIndex = lb.Items.Add("  "+astr2[j].TrimEnd("\r".ToCharArray()) );
					}
					for(int j=2; j<astr.Length; j++)
					{
						if(astr[j]!=null)
							lb.SelectedIndex = lb.Items.Add(astr[j].TrimEnd("\r".ToCharArray()) );
					}
				}
				else
					lb.SelectedIndex = lb.Items.Add( xmlstr );
			}
		}

		/// <summary>
		/// Rebuilds the reference key list from ServiceBus.References, holding SyncRoot so the
		/// enumeration is serialized with other code that locks it. The combo box is Sorted, so
		/// keys show in alphabetical order whatever the dictionary order.
		/// </summary>
		private void LoadComboBoxKeys()
		{
			try
			{
				comboBoxRefKey.Items.Clear();

				lock(ServiceBus.References.SyncRoot)
				{
					IDictionaryEnumerator ide = ServiceBus.References.GetEnumerator();
					while(ide.MoveNext())
						comboBoxRefKey.Items.Add(ide.Key.ToString());
				}
			}
			catch(Exception ex )
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		/// <summary>
		/// Recursively mirrors an element as tree nodes. Node text is the element name followed by
		/// ` local="value" ` for each attribute. Only child elements recurse; text, comments and
		/// other node kinds are skipped. Once any child element is found, bLastElement becomes
		/// true, so an InnerText leaf is added only for elements with no child elements and
		/// non-empty text. For &lt;a k="1"&gt;hi&lt;/a&gt; the result is a node `a k="1" ` with one
		/// child "hi".
		/// </summary>
		private void AddXmlElementToTree(TreeNode tnparent, XmlElement element, bool bLastElement)            
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder(element.Name);
			if(element.HasAttributes)
			{
				for(int i=0; i<element.Attributes.Count; i++)
					text.AppendFormat(" {0}=\"{1}\" ", element.Attributes[i].LocalName, element.Attributes[i].Value);
			}
			TreeNode newnode = new TreeNode(text.ToString());
			if(element.HasChildNodes)
			{
				foreach(XmlNode xnode in element.ChildNodes)
				{
					if(!(xnode is XmlElement))
					{
						continue;
					}
					XmlElement childele = xnode as XmlElement;
					if(childele.LocalName==null)
						continue;
					AddXmlElementToTree(newnode, childele, false);
					bLastElement = true;
				}
			}
			if(!bLastElement && element.InnerText!="")
				newnode.Nodes.Add(new TreeNode(element.InnerText));
			tnparent.Nodes.Add(newnode);
		}

		/// <summary>
		/// Expands the nodes two levels below the selection. For a log entry these are the children
		/// of its LogMessage element node. The selected node and its direct children are not
		/// expanded here.
		/// </summary>
		private void treeViewLogger_DoubleClick(object sender, System.EventArgs e)
		{
			TreeNode node = treeViewLogger.SelectedNode;
			if(node==null)
				return;
			foreach(TreeNode tn in node.Nodes)
			{
				foreach(TreeNode tnchild in tn.Nodes)
				{
					tnchild.Expand();
				}
			}
		}

		/// <summary>
		/// Checked means the address comes from the reference and the box is read-only. Unchecked
		/// lets the user type an address that the send handlers parse and pass instead.
		/// </summary>
		private void checkBoxSelectSB_CheckedChanged(object sender, System.EventArgs e)
		{
			textBoxEpr.ReadOnly = checkBoxSelectSB.Checked;
		}

		/// <summary>
		/// Clearing also removes the root, so a new "Logger" root is added; AddNodeToTheTreeView
		/// appends under Nodes[0] and depends on it being there.
		/// </summary>
		private void menuItemLoggerClearAll_Click(object sender, System.EventArgs e)
		{
			treeViewLogger.Nodes.Clear();
			treeViewLogger.Nodes.Add(new TreeNode("Logger") );
		}
		/// <summary>
		/// The reboot runs on a thread-pool thread so the UI stays responsive; its result is
		/// reported through AddXmlFormattedTextToLB, which marshals back to the UI thread.
		/// </summary>
		private void buttonReBoot_Click(object sender, System.EventArgs e)
		{
			try
			{				
				DelegateReboot fun = new DelegateReboot(RebootWorker);
				fun.BeginInvoke(null, null);
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		delegate void DelegateReboot();
		private void RebootWorker()
		{
			try
			{
				ServiceBus.Reboot();
				AddXmlFormattedTextToLB(listBoxResult, "ServiceBus has been rebooted.");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		private void buttonBoot_Click(object sender, System.EventArgs e)
		{
			try
			{
				ServiceBus.Boot();
				AddXmlFormattedTextToLB(listBoxResult, "ServiceBus has been booted.");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		/// <summary>
		/// Switches to the References tab so the status line is visible.
		/// </summary>
		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			try
			{
				tabControlSB.SelectedIndex=0;
				ServiceBus.Close();
				AddXmlFormattedTextToLB(listBoxResult, "Services have been closed.");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		private void buttonOpen_Click(object sender, System.EventArgs e)
		{
			try
			{
				tabControlSB.SelectedIndex=0;
				ServiceBus.Open();
				AddXmlFormattedTextToLB(listBoxResult, "Services have been opened.");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		/// <summary>
		/// Opens the running AppDomain's configuration file in Notepad.
		/// </summary>
		private void buttonConfigFile_Click(object sender, System.EventArgs e)
		{
			string strConfigFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			System.Diagnostics.Process.Start("notepad.exe", strConfigFile);
		}

		/// <summary>
		/// Lists WSE's static SoapReceivers registry. Each entry is a DictionaryEntry keyed by a
		/// SoapInputChannel. A SoapReceiver instance value is shown as Singleton, named by its
		/// config name if it derives from Processor or by its type name otherwise; a Type value is
		/// shown as SingleCall. Each entry has its own try, so one bad entry does not stop the
		/// listing. The Contains check only goes to Trace output.
		/// </summary>
		private void buttonRegistered_Click(object sender, System.EventArgs e)
		{
			try
			{
				tabControlSB.SelectedIndex=0;
				AddXmlFormattedTextToLB(listBoxResult, "");
				AddXmlFormattedTextToLB(listBoxResult, string.Format("===== Registered Receivers is {0} =====", SoapReceivers.Count));
				if(SoapReceivers.Count>0)
				{
					IEnumerator sre = SoapReceivers.GetEnumerator();
					while(sre.MoveNext())
					{
						try
						{
							if(sre.Current!=null)
							{
								DictionaryEntry de = (DictionaryEntry)sre.Current;
								SoapInputChannel sic = de.Key as SoapInputChannel;
								
								EndpointReference epr = sic.LocalEndpoint;
								if(de.Value is SoapReceiver)
								{									
									if(epr != null)
									{
										bool isContained = SoapReceivers.Contains(epr);
										Trace.WriteLine(string.Format("SoapReceivers.Contains({0})={1}", epr.Address.Value.ToString(), isContained));
									}
									SoapReceiver sr = de.Value as SoapReceiver;
									if(sr.GetType().IsSubclassOf(typeof(Processor) )) 
									{
										WelvaLix.ServiceBus.Processor pro = sr as WelvaLix.ServiceBus.Processor;
										string info =  string.Format("Service = {0},  mode=Singleton, Epr={1}", pro.Config.Name, epr == null ? "" : epr.Address.Value.ToString() );
										AddXmlFormattedTextToLB(listBoxResult, info);
									}
									else
									{
										string info =  string.Format("Service = {0},  mode=Singleton, Epr={1}", sr.GetType().Name, epr == null ? "" : epr.Address.Value.ToString() );
										AddXmlFormattedTextToLB(listBoxResult, info);
									}
								}
								else if(de.Value is Type)
								{
									string info =  string.Format("Service = {0},  mode=SingleCall, Epr={1}", (de.Value as Type).Name, epr == null ? "" : epr.Address.Value.ToString() );
									AddXmlFormattedTextToLB(listBoxResult, info);
								}
							}
						}
						catch(Exception ex)
						{
							AddXmlFormattedTextToLB(listBoxResult, ex.Message);
						}
					}
				}
				AddXmlFormattedTextToLB(listBoxResult, "");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		
		
		private void menuItemReferencesClearAll_Click(object sender, System.EventArgs e)
		{
			listBoxResult.Items.Clear();
		}

		/// <summary>
		/// Looks up the reference by the combo box text, which may be typed rather than picked, and
		/// prints its XML through Helper.OutputXmlLayout after a blank separator line.
		/// </summary>
		private void buttonGetReference_Click(object sender, System.EventArgs e)
		{
			try
			{
				AddXmlFormattedTextToLB(listBoxResult, "");
				XmlElement xele = ServiceBus.References.GetXmlElement(comboBoxRefKey.Text);
				if(xele!=null)
					AddXmlFormattedTextToLB(listBoxResult, Helper.OutputXmlLayout(xele.OuterXml));
				else
					AddXmlFormattedTextToLB(listBoxResult, "No reference in the KnowledgeBase");
				
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		/// <summary>
		/// Enumerates under SyncRoot, as LoadComboBoxKeys does. Values that are not XmlElement are
		/// skipped, and each element is followed by a blank line.
		/// </summary>
		private void buttonGetAllReferences_Click(object sender, System.EventArgs e)
		{
			try
			{
				AddXmlFormattedTextToLB(listBoxResult, "");
				AddXmlFormattedTextToLB(listBoxResult, "=========== References ===========");
				lock(ServiceBus.References.SyncRoot)
				{
					IDictionaryEnumerator ide = ServiceBus.References.GetEnumerator();
					while(ide.MoveNext())
					{
						XmlElement xele = ServiceBus.References[ide.Key] as XmlElement;
						if(xele==null)
							continue;
						AddXmlFormattedTextToLB(listBoxResult, Helper.OutputXmlLayout(xele.OuterXml));
						AddXmlFormattedTextToLB(listBoxResult, "");
					}
				}
				AddXmlFormattedTextToLB(listBoxResult, "----------------------------------");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		/// <summary>
		/// The element's XML is still printed after removal, so the user sees what was deleted.
		/// </summary>
		private void buttonRemoveReference_Click(object sender, System.EventArgs e)
		{
			try
			{
				AddXmlFormattedTextToLB(listBoxResult, "");
				XmlElement xele = ServiceBus.References.GetXmlElement(comboBoxRefKey.Text);
				ServiceBus.References.RemoveXmlElement(xele);
				if(xele!=null)
					AddXmlFormattedTextToLB(listBoxResult, Helper.OutputXmlLayout(xele.OuterXml));
				else
					AddXmlFormattedTextToLB(listBoxResult, "No reference in the KnowledgeBase");
				
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		/// <summary>
		/// Builds a SendMessageBase from the reference XML. When the checkbox is checked, the
		/// reference's own Epr is shown and null is passed as the address. Otherwise the text box
		/// is parsed as a Uri, and a bad address throws here and is reported. "Message has been
		/// sent." is logged right after BeginInvoke, before the worker has run.
		/// </summary>
		private void buttonSendRequest_Click(object sender, System.EventArgs e)
		{
			try
			{
				AddXmlFormattedTextToLB(listBoxResult, "");
				AddXmlFormattedTextToLB(listBoxResult, string.Format("=========== {0} Request ===========", comboBoxRefKey.Text) );

				XmlElement xele = ServiceBus.References.GetXmlElement(comboBoxRefKey.Text);
				if(xele==null)
					throw new Exception("The SendMessage reference is null");
				AddXmlFormattedTextToLB(listBoxResult, Helper.OutputXmlLayout(xele.OuterXml));

				SendMessageBase request = new SendMessageBase(xele);
				if(request==null)
					throw new Exception("Can't initialize object from the XmlElement");

				if(checkBoxSelectSB.Checked)
					textBoxEpr.Text = request.Epr.Address.Value.ToString();

				EndpointReference epr = checkBoxSelectSB.Checked?null:new EndpointReference(new Uri(textBoxEpr.Text));

				DelegateRequest fun = new DelegateRequest(RequestWorker);
				AsyncCallback ac = new AsyncCallback(RequestWorker_Done);
				fun.BeginInvoke(request, epr, ac, null);
				AddXmlFormattedTextToLB(listBoxResult, "Message has been sent.");
				AddXmlFormattedTextToLB(listBoxResult, "");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}
		
		delegate void DelegateRequest(SendMessageBase request, EndpointReference epr);
		/// <summary>
		/// Runs on a thread-pool thread and reports its own exceptions, so none from
		/// ServiceBus.Request reach EndInvoke.
		/// </summary>
		private void RequestWorker(SendMessageBase request, EndpointReference epr)
		{
			try
			{
				ServiceBus.Request( request, epr );
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}
		
		/// <summary>
		/// Completes every BeginInvoke with EndInvoke. The remoting AsyncResult exposes the
		/// delegate that was started, so no state object is needed.
		/// </summary>
		private void RequestWorker_Done(IAsyncResult ar)
		{
			AsyncResult ares = (AsyncResult)ar;
			DelegateRequest fun = (DelegateRequest)ares.AsyncDelegate;
			fun.EndInvoke(ar);
		}

		/// <summary>
		/// Same preparation as buttonSendRequest_Click, but the worker prints the reply envelope
		/// when it arrives.
		/// </summary>
		private void buttonSendRequestResponse_Click(object sender, System.EventArgs e)
		{
			try
			{
				AddXmlFormattedTextToLB(listBoxResult, "");
				AddXmlFormattedTextToLB(listBoxResult, string.Format("=========== {0} Request ===========", comboBoxRefKey.Text) );

				XmlElement xele = ServiceBus.References.GetXmlElement(comboBoxRefKey.Text);
				if(xele==null)
					throw new Exception("The SendMessage reference is null");
				AddXmlFormattedTextToLB(listBoxResult, Helper.OutputXmlLayout(xele.OuterXml));

				SendMessageBase request = new SendMessageBase(xele);
				if(request==null)
					throw new Exception("Can't initialize object from the XmlElement");

				if(checkBoxSelectSB.Checked)
					textBoxEpr.Text = request.Epr.Address.Value.ToString();
				AddXmlFormattedTextToLB(listBoxResult, "");
				EndpointReference epr = checkBoxSelectSB.Checked?null:new EndpointReference(new Uri(textBoxEpr.Text));

				DelegateRequestResponse fun = new DelegateRequestResponse(RequestResponseWorker);
				AsyncCallback ac = new AsyncCallback(RequestResponseWorker_Done);
				fun.BeginInvoke(request, epr, ac, null);
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		delegate void DelegateRequestResponse(SendMessageBase request, EndpointReference epr);
		private void RequestResponseWorker(SendMessageBase request, EndpointReference epr)
		{
			try
			{
				// A null reply is treated as an error so it is reported rather than printed as
				// empty.
				SoapEnvelope envelope = ServiceBus.RequestResponse( request, epr );
				if(envelope==null)
					throw new Exception("The response is null");
				AddXmlFormattedTextToLB(listBoxResult, Helper.OutputXmlLayout(envelope.OuterXml));
				AddXmlFormattedTextToLB(listBoxResult, "----------------------------------");
			}
			catch(Exception ex)
			{
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}

		private void RequestResponseWorker_Done(IAsyncResult ar)
		{
			AsyncResult ares = (AsyncResult)ar;
			DelegateRequestResponse fun = (DelegateRequestResponse)ares.AsyncDelegate;
			fun.EndInvoke(ar);
		}
		
		/// <summary>
		/// Sink processor built from its config element. ProcessMessage hands each non-null message
		/// to OnWire on a thread-pool thread and returns at once. OnWire calls the wired delegate,
		/// here OnLogger, which marshals tree updates to the UI thread. With no wire or a null
		/// message, only a trace line is written.
		/// </summary>
		public class WinFormSink : Processor
		{
			public WinFormSink(XmlElement configXmlElement):base(configXmlElement){}	

			public override void ProcessMessage(SoapEnvelope message)
			{
				if(this.Config.Wire != null && message!=null)
				{
					DelegateProcessMessage func = new DelegateProcessMessage(this.OnWire);
					func.BeginInvoke(message, null, null);
					Trace.WriteLine("[Subscriber]WinFormSink.ProcessMessage - The LogMessage has been delegated");
				}
				else
				{
					Trace.WriteLine("[Subscriber]WinFormSink.ProcessMessage The wiring or message is null");
				}
			}

			public void OnWire(SoapEnvelope message)
			{
				this.Config.Wire(message);
				Trace.WriteLine("[Subscriber]WinFormSink.OnWire - The LogMessage called wired form");
			}
		}

		private delegate void AddToTreeView(TreeView tv, TreeNode node);
		private delegate void InsertToTreeView(int index, TreeNode node);

		/// <summary>
		/// From a worker thread, it re-enters itself synchronously on the UI thread through Invoke.
		/// Every log node is appended under the root at Nodes[0].
		/// </summary>
		private void AddNodeToTheTreeView(TreeView tv, TreeNode node)
		{
			if(tv.InvokeRequired)
				tv.Invoke(new AddToTreeView(AddNodeToTheTreeView), new object[]{tv, node});
			else
				lock(tv)
					tv.Nodes[0].Nodes.Add(node);
		}

		private delegate void RemoveAtListBox(int index);
		
		/// <summary>
		/// Shows an envelope only if its body has a LogMessage element; others are ignored. The
		/// line looks like "[created, keyId]:severity.eventId  src::category  "text"", where a
		/// missing attribute reads as empty. Colour is chosen by priority: an Error severity gives
		/// red and Warning gives dark orange, and only otherwise does the category choose green
		/// (SendOut), blue (ReceiveIn) or a LemonChiffon background (Snapshot).
		/// </summary>
		public void OnLogger(SoapEnvelope envelope)
		{
			try
			{
				XmlElement xeleLogMessage = Helper.SelectXmlElement(envelope.Body, "LogMessage");
				if(xeleLogMessage!=null)
				{
					string severity = xeleLogMessage.GetAttribute("severity");
					string category = xeleLogMessage.GetAttribute("category");
					string msg = string.Format("[{0}, {1}]:{2}.{3}  {4}::{5}  \"{6}\""
						, xeleLogMessage.GetAttribute("created")
						, xeleLogMessage.GetAttribute("keyId")
						, severity
						, xeleLogMessage.GetAttribute("eventId")
						, xeleLogMessage.GetAttribute("src")
						, category
						, xeleLogMessage.GetAttribute("text")
						);
					TreeNode newNode = new TreeNode(msg);
					if(severity==Severity.Error.ToString())
						newNode.ForeColor = Color.Red;
					else if(severity==Severity.Warning.ToString())
						newNode.ForeColor = Color.DarkOrange;
					else if(category==Category.SendOut.ToString())
						newNode.ForeColor = Color.Green;
					else if(category==Category.ReceiveIn.ToString())
						newNode.ForeColor = Color.Blue;
					else if(category==Category.Snapshot.ToString())
						newNode.BackColor = Color.LemonChiffon; 
					// Attaches the full LogMessage XML under the entry so double-clicking it
					// reveals the details.
					AddXmlElementToTree(newNode, xeleLogMessage, false);
					AddNodeToTheTreeView(treeViewLogger, newNode);
					Trace.WriteLine("[Subscriber]Form1.OnLogger - The LogMessage has been inserted into the treeview.");
				}
			}
			catch(Exception ex)
			{
				// Errors are reported in the result list, not the Logger tree.
				AddXmlFormattedTextToLB(listBoxResult, GetErrorMessage("", ex));
			}
		}
	}		
}
