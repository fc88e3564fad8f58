/*
 * Runs the client as a Windows tray icon and menu that show and drive a shared controller. It
 * builds the menu once and redraws it from controller state on each change event, on a 200 ms
 * timer while the menu is open, and after its own actions. Startup work is posted to the UI
 * thread, then timers handle local health checks and a twelve-hour subscription refresh. Every
 * await resumes on the UI thread through the installed synchronization context, and a single
 * exiting flag stops that work once Quit or Dispose begins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel {
	/// <summary>
	/// Inherits from ApplicationContext so that ExitThread ends the message loop it runs, and
	/// implements IMessageFilter so that the Ctrl shortcuts work from any of the application's
	/// windows.
	/// </summary>
	sealed class TrayApplication : ApplicationContext, IMessageFilter {
		/// <summary>
		/// Read by Initialize, where it is passed to the injectable delay so the proxy waits after
		/// a Windows-startup launch.
		/// </summary>
		internal static readonly TimeSpan WindowsStartupDelay=TimeSpan.FromSeconds(8);
		/// <summary>
		/// The dispatcher is a hidden control whose only job is to marshal callbacks onto the UI
		/// thread with BeginInvoke.
		/// </summary>
		readonly Control dispatcher=new Control(); readonly Controller controller; readonly Core core; readonly ITransport transport; readonly EncryptedLog log;
		/// <summary>
		/// Cancelled by Quit and Dispose, which aborts catalog refreshes, the version check,
		/// latency probes and update staging.
		/// </summary>
		readonly CancellationTokenSource lifetime=new CancellationTokenSource();
		readonly NotifyIcon tray=new NotifyIcon(); readonly ContextMenuStrip menu=new ContextMenuStrip(); readonly ToastWindow toast=new ToastWindow();
		readonly ToolStripMenuItem status=new ToolStripMenuItem
		{
			Enabled=false
		},login=new ToolStripMenuItem
		{
			Text=L.T("登录…")
		},stopProxy=new ToolStripMenuItem
		{
			Text=L.T("停止代理"),ShortcutKeys=Keys.Control|Keys.T
		},retryLoopback=new ToolStripMenuItem
		{
			Text=L.T("重试连接")
		};
		readonly ToolStripMenuItem[] modes=new ToolStripMenuItem[3]; readonly ToolStripMenuItem servers=new ToolStripMenuItem(),update=new ToolStripMenuItem(),copy=new ToolStripMenuItem
		{
			Text=L.T("复制终端代理命令"),ShortcutKeys=Keys.Control|Keys.E
		},settings=new ToolStripMenuItem
		{
			Text=L.T("设置…"),ShortcutKeys=Keys.Control|Keys.Oemcomma,ShortcutKeyDisplayString="Ctrl+,"
		},renewal=new ToolStripMenuItem(),logout=new ToolStripMenuItem(),test=new ToolStripMenuItem
		{
			Text=L.T("测试服务器延迟")
		},empty=new ToolStripMenuItem
		{
			Enabled=false
		};
		/// <summary>
		/// All three maps are keyed by node id or icon key; a null latency means untested, failed
		/// or timed out, shown as "— ms".
		/// </summary>
		readonly Dictionary<string,ToolStripMenuItem> serverItems=new Dictionary<string,ToolStripMenuItem>(); readonly Dictionary<string,long?> latency=new Dictionary<string,long?>(); readonly Dictionary<string,Icon> icons=new Dictionary<string,Icon>();
		/// <summary>
		/// refresh runs only while the menu is open, health starts after Initialize, and
		/// subscriptionRefresh only checks a deadline each minute.
		/// </summary>
		readonly System.Windows.Forms.Timer refresh=new System.Windows.Forms.Timer
		{
			Interval=200
		},health=new System.Windows.Forms.Timer
		{
			Interval=5000
		},subscriptionRefresh=new System.Windows.Forms.Timer
		{
			Interval=60000
		};
		/// <summary>
		/// scheduledAccount and nextSubscriptionRefresh form the refresh schedule;
		/// savedDeviceSuffix caches the suffix read for a sub-account tray label.
		/// </summary>
		string scheduledAccount;string savedDeviceSuffix;bool readingDeviceSuffix;DateTimeOffset nextSubscriptionRefresh;
		/// <summary>
		/// probing and checking stop overlapping latency tests and health ticks; hadAccount lets
		/// Changed spot a sign-out and reopen login.
		/// </summary>
		LoginWindow loginWindow;SettingsWindow settingsWindow;BrowserWindow renewalWindow;AnnouncementWindow announcementWindow;UpdateWindow updateWindow;bool exiting,disposed,probing,checking,hadAccount;string smoke;

		internal TrayApplication(Controller controller,Core core,ITransport transport,EncryptedLog log,string smoke,bool windowsStartup=false,Func<TimeSpan,CancellationToken,Task>startupDelay=null) {
			// Reading Handle forces the dispatcher's window handle into being, which BeginInvoke
			// needs; handlers are attached before hadAccount is sampled.
			this.controller=controller;this.core=core;this.transport=transport;this.log=log;this.smoke=smoke;_=dispatcher.Handle;SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());BuildMenu();controller.Changed+=Changed;controller.Notice+=Notice;controller.LoginCommitted+=Committed;hadAccount=controller.Session!=null;controller.LoopbackRepairSuggested+=OfferLoopbackRepair;
			// In smoke mode the tray icon stays hidden so that only captured windows appear.
			tray.ContextMenuStrip=menu;UpdateIcon();tray.Visible=smoke==null;
			tray.MouseClick+=(s,e)=>{if(e.Button==MouseButtons.Left)menu.Show(Cursor.Position);};
			// Redraws at once, keeps redrawing while open, then lazily fetches the sub-account
			// device suffix.
			menu.Opening+=async(s,e)=>{Changed();refresh.Start();await LoadTrayDeviceSuffix();};
			menu.Closed+=(s,e)=>refresh.Stop();
			refresh.Tick+=(s,e)=>Changed();
			// Async timer ticks can overlap, so checking makes a slow tick skip the next ones; the
			// DNS notice is shown only if still connected after the health await.
			health.Tick+=async(s,e)=>{if(checking||exiting)return;checking=true;try{if(controller.Connected){await controller.LocalHealth(await core.Healthy());var dnsNotice=core.TakeDnsNotice();if(controller.Connected&&dnsNotice!=null)Notice(dnsNotice);}await controller.Catalog.RefreshRules(lifetime.Token,false);}
							catch(ProxySettingsQueryException){}
							catch(Exception ex){log.Write("local-check",ex.ToString());}finally{checking=false;Changed();}};
			// Both SystemEvents subscriptions are static and are removed again in Dispose.
			SystemEvents.UserPreferenceChanged+=OnTheme;Application.AddMessageFilter(this);SystemEvents.SessionEnded+=OnWindowsSessionEnded;
			subscriptionRefresh.Tick+=async(s,e)=>await RefreshSubscriptionIfDue();
			// Posting Initialize defers it until the message loop is running; Task.Delay is the
			// default startup delay.
			Application.ApplicationExit+=OnApplicationExit;dispatcher.BeginInvoke(new Action(async()=>await Initialize(windowsStartup,startupDelay??Task.Delay)));
		}
		/// <summary>
		/// Starts domain fetching, then rules and the version check, both chained on the domains
		/// task, and runs them alongside connecting.
		/// </summary>
		async Task Initialize(bool windowsStartup,Func<TimeSpan,CancellationToken,Task>startupDelay) {
			// Smoke mode replaces normal startup entirely and never starts the timers.
			Changed();controller.PrepareConnection();if(smoke!=null){await Smoke();return;}
			// On a Windows-startup launch with a saved session, the connection is deferred behind
			// the delay; otherwise it connects before the catalog refreshes start.
			var startupWait=Task.CompletedTask;if(windowsStartup&&controller.Session!=null){log.Write("windows-startup","proxy-delay-ms="+WindowsStartupDelay.TotalMilliseconds);startupWait=startupDelay(WindowsStartupDelay,lifetime.Token);}else await Safe(controller.ConnectOnStartup);if(exiting)return;
			var domains=controller.Catalog.RefreshDomains(lifetime.Token);var rules=RefreshRouting(domains);var version=CheckVersion(domains);
			// Without a session the login window opens and the delay is never awaited;
			// cancellation is swallowed only when caused by quitting.
			if(controller.Session==null)ShowLogin();else{try{await startupWait;}catch(OperationCanceledException)when(exiting){return;}
				// With a session, it connects after the delay, waits for domains and routing
				// rules, then refreshes the server list through Update.
				if(windowsStartup&&!exiting)await Safe(controller.ConnectOnStartup);await domains;await rules;if(!exiting&&controller.Session!=null)await Safe(()=>controller.Update(controller.Session.Email,controller.Session.Password,true,false));}
			// The version task is joined here, and the subscription schedule is anchored to
			// whoever is signed in now.
			await Task.WhenAll(domains,rules,version);if(!exiting){health.Start();ResetSubscriptionSchedule(controller.Session?.Email);subscriptionRefresh.Start();}
			Changed();
		}
		/// <summary>
		/// Anchors the next refresh twelve hours from now; a null email is stored and forces a
		/// reset on the next tick.
		/// </summary>
		void ResetSubscriptionSchedule(string email){
			scheduledAccount=email;nextSubscriptionRefresh=DateTimeOffset.UtcNow.AddHours(12);
		}
		/// <summary>
		/// Called every minute; it refreshes only when the same account has stayed signed in past
		/// the deadline.
		/// </summary>
		async Task RefreshSubscriptionIfDue(){
			if(exiting)return;var session=controller.Session;
			// Switching or losing the account restarts the twelve-hour clock instead of
			// refreshing.
			if(session==null||!string.Equals(session.Email,scheduledAccount,StringComparison.OrdinalIgnoreCase)){ResetSubscriptionSchedule(session?.Email);return;}
			// While busy, probing or renewing, it returns without resetting, so it retries on the
			// next minute's tick; the schedule is reset before awaiting so a slow update is not
			// started twice.
			if(DateTimeOffset.UtcNow<nextSubscriptionRefresh||controller.Busy||probing||controller.RenewalOpen)return;ResetSubscriptionSchedule(session.Email);
			await Safe(()=>controller.Update(session.Email,session.Password,false,true));
		}
		/// <summary>
		/// Rules are refreshed only after domains finish, since the catalog's endpoints come from
		/// them.
		/// </summary>
		async Task RefreshRouting(Task domains){await domains;await controller.Catalog.RefreshRules(lifetime.Token,false);}

		void BuildMenu() {
			// The check margin is kept and the image margin hidden, since items show state only as
			// check marks.
			menu.Font=new Font("Microsoft YaHei UI",10);menu.ShowImageMargin=false;menu.ShowCheckMargin=true;menu.Renderer=new TrayMenuRenderer(true);menu.Padding=new Padding(6);menu.ShowItemToolTips=true;
			login.Click+=(s,e)=>ShowLogin();stopProxy.Click+=async(s,e)=>await Safe(controller.Disconnect);
			retryLoopback.Text=L.T("重试连接");retryLoopback.Click+=async(s,e)=>await Safe(controller.RetryLoopback);
			menu.Items.AddRange(new ToolStripItem[] { status,login,stopProxy,retryLoopback,new ToolStripSeparator() });
			// Items are stored at the index equal to the ConnectionMode value, which Changed
			// relies on to check and enable them.
			for(var i=0;i<3;i++) {
				// mode is declared inside the loop so each click handler captures its own value.
				var mode=(ConnectionMode)i;var item=new ToolStripMenuItem(L.Mode(mode));modes[i]=item;
				item.Click+=async(s,e)=>await Safe(()=>controller.ChangeMode(mode));menu.Items.Add(item);
				if(mode==ConnectionMode.Tun&&!Product.SupportsTun)item.ToolTipText=L.T("Win7 支持自动 / 全局模式，不开放 TUN。");
			}
			// The server submenu starts as the empty placeholder, a separator and the test item;
			// UpdateServers inserts nodes above them.
			servers.Text=L.T("服务器列表");empty.Enabled=false;servers.DropDownItems.Add(empty);servers.DropDownItems.Add(new ToolStripSeparator());test.Text=L.T("测试服务器延迟");servers.DropDownItems.Add(test);
			test.Click+=async(s,e)=>await Safe(TestLatency);
			update.Click+=async(s,e)=>{if(controller.Session!=null)await Safe(()=>controller.Update(controller.Session.Email,controller.Session.Password,false,false));};
			copy.Click+=(s,e)=>CopyProxy();
			settings.Click+=(s,e)=>ShowSettings();
			renewal.Click+=async(s,e)=>await Safe(Renew);logout.Click+=async(s,e)=>await Safe(SignOut);var quit=new ToolStripMenuItem(L.T("退出客户端")){ShortcutKeys=Keys.Control|Keys.Q};quit.Click+=async(s,e)=>await Quit();
			menu.Items.AddRange(new ToolStripItem[]{new ToolStripSeparator(),servers,update,
				new ToolStripSeparator(),copy,new ToolStripSeparator(),settings,renewal,logout,new ToolStripSeparator(),quit});
			// Padding and renderers are set after all items are added so the recursion reaches
			// submenus too.
			StyleItems(menu.Items);
		}
		/// <summary>
		/// Recurses into every dropdown, hiding shortcut text and giving submenus the non-root
		/// renderer.
		/// </summary>
		static void StyleItems(ToolStripItemCollection items){
			foreach(ToolStripItem item in items){
				item.Padding=item is ToolStripSeparator?new Padding(0,3,0,3):new Padding(4,7,12,7);
				if(item is ToolStripMenuItem m){
					m.ShowShortcutKeys=false;m.DropDown.Renderer=new TrayMenuRenderer(false);m.DropDown.Padding=new Padding(6);StyleItems(m.DropDownItems);
				}
			}
		}
		/// <summary>
		/// Checks are ordered by priority: three special statuses win over recovery, which wins
		/// over line switching, connected and the rest; "未连接" is the fallback.
		/// </summary>
		string State() {
			if(controller.Status=="代理可用，配置待确认"||controller.Status=="代理恢复失败"||controller.Status=="系统代理设置已变更")return L.T(controller.Status);
			if((controller.Recovering&&!controller.Connected)||controller.WaitingForLoopback)return L.T("正在恢复代理…");
			if(controller.Status=="正在切换线路…")return L.T("正在切换线路…");
			if(controller.Connected)return L.T("已连接");
			if(controller.Status.StartsWith("正在连接"))return L.T("正在连接");
			if(controller.Status=="正在断开")return L.T("正在断开");
			if(controller.Busy&&controller.Session==null)return L.T("正在登录…");
			return L.T("未连接");
		}
		/// <summary>
		/// Redraws every menu item from controller state; it is cheap enough to run on each timer
		/// tick and event.
		/// </summary>
		void Changed() {
			if(exiting||dispatcher.IsDisposed)return;var busy=controller.Busy||probing;var session=controller.Session;
			status.Text=L.T("河对岸云服务")+" v"+Product.Version+"  ·  "+State();status.ToolTipText="v"+Product.Version+(controller.RenewalOpen?" · "+L.T("关闭续费窗口后方可开启 TUN 模式"):"");
			// The stop-proxy item is checked when no mode is requested. It
			// stays enabled during recovery even while busy. displayMode is null without a session
			// or plan, so no mode is checked.
			login.Visible=session==null;login.Enabled=!controller.Busy;stopProxy.Checked=!controller.ModeRequested;stopProxy.Enabled=!busy||controller.Recovering;retryLoopback.Visible=controller.CanRetryLoopback;retryLoopback.Enabled=!busy&&!controller.RenewalOpen;ConnectionMode? displayMode=session?.NoPlan==false?(controller.Connected?controller.Mode:controller.RequestedMode):null;
			// A mode is enabled only when idle, with a plan, a selected server and the
			// controller's permission for that mode.
			for(var i=0;i<3;i++){modes[i].Checked=displayMode==(ConnectionMode)i;modes[i].Enabled=!busy&&session!=null&&!session.NoPlan&&controller.Selected!=null&&controller.ModeAllowed((ConnectionMode)i);}
			// While busy the update item shows the switching or connecting status itself, else a
			// generic updating text; copy needs a live local port.
			update.Text=L.T(controller.Busy?(controller.Status=="正在切换线路…"||controller.Status=="正在连接…"?controller.Status:"正在更新线路…"):"更新服务器线路");update.Enabled=!busy&&!controller.RenewalOpen&&session!=null;copy.Enabled=controller.Connected&&core.Port>0&&!controller.Busy;
			logout.Visible=session!=null;
			if(session!=null) {
				// Missing expiry or level shows "—"; the level falls back to the class field.
				var expiry=(string)session.Login["expire_in"]??"—";var vip=(string)(session.Login["level"]??session.Login["class"])??"—";
				renewal.Text=L.T("官网续费")+" ["+(session.NoPlan?L.T("套餐已到期"):L.T("套餐到期")+": "+expiry)+"] · "+L.T("余额")+": "+session.Money;
				var account=session.AccountType;var isSub=account==LoginAccountType.SubAccount;
				// The device code is shown only for sub-accounts, preferring the controller's
				// value over the cached read.
				var code=isSub?(controller.DeviceSuffix??savedDeviceSuffix):null;
				var display=session.Email;
				if(isSub)display+=" · "+L.T("子账号");else if(account==LoginAccountType.Owner)display+=" · "+L.T("主账号");
				if(!string.IsNullOrEmpty(code))display+=" · "+L.T("设备码：")+" "+code;
				// Ampersands are doubled because ToolStrip treats a single & as a mnemonic prefix.
				display+=" · VIP: "+vip;logout.Text=L.T("退出账号")+" · "+display.Replace("&","&&");logout.ToolTipText=display;
			} else renewal.Text=L.T("官网续费");
			renewal.Enabled=!controller.Busy&&!probing;settings.Enabled=!exiting;UpdateServers(busy);UpdateIcon();
			// A transition from signed-in to signed-out reopens the login window once.
			if(hadAccount&&session==null){hadAccount=false;ShowLogin();}if(session!=null)hadAccount=true;
		}
		/// <summary>
		/// Reads the suffix at most once per cache lifetime; readingDeviceSuffix blocks concurrent
		/// reads from repeated menu openings.
		/// </summary>
		async Task LoadTrayDeviceSuffix(){
			if(exiting||readingDeviceSuffix||controller.Session?.IsSubAccount!=true||controller.DeviceSuffix!=null||savedDeviceSuffix!=null)return;
			readingDeviceSuffix=true;
			// On failure only the exception type is logged and the cache stays null, so the next
			// menu opening retries.
			try{savedDeviceSuffix=await controller.ReadDeviceSuffixAsync();}
			catch(Exception ex){log.Write("tray-device-code",ex.GetType().Name);}
			finally{readingDeviceSuffix=false;}
			Changed();
		}
		/// <summary>
		/// Reconciles the submenu with controller.Nodes, keeping existing items so their state and
		/// handlers persist.
		/// </summary>
		void UpdateServers(bool busy) {
			// Items for vanished node ids are removed, disposed and forgotten first.
			var ids=new HashSet<string>(controller.Nodes.Select(n=>n.Id));foreach(var id in serverItems.Keys.Where(id=>!ids.Contains(id)).ToArray()){servers.DropDownItems.Remove(serverItems[id]);serverItems[id].Dispose();serverItems.Remove(id);}
			var index=0;foreach(var node in controller.Nodes) {
				// New items are inserted at their node's position, above the placeholder; the
				// click looks the node up again by id so a replaced node object is used.
				ToolStripMenuItem item;if(!serverItems.TryGetValue(node.Id,out item)) {item=new ToolStripMenuItem{Padding=new Padding(4,7,12,7)};var captured=node.Id;item.Click+=async(s,e)=>{var selected=controller.Nodes.FirstOrDefault(n=>n.Id==captured);if(selected!=null)await Safe(()=>controller.Select(selected));};serverItems[node.Id]=item;servers.DropDownItems.Insert(index,item);}
				// hy2 nodes show "UDP" because the probe is TCP; a 40-character name becomes its
				// first 33 characters plus "…".
				latency.TryGetValue(node.Id,out var value);item.Text=(node.Protocol=="hy2"?"UDP":(value.HasValue?value.Value+" ms":"— ms"))+"    "+(node.Name.Length>36?node.Name.Substring(0,33)+"…":node.Name);item.ToolTipText=node.Name+" · "+node.Protocol.ToUpperInvariant();item.Checked=controller.Selected?.Id==node.Id;item.Enabled=!busy;index++;
			}
			// Testing is allowed only while disconnected, so probes measure the direct route.
			empty.Visible=controller.Nodes.Count==0;empty.Text=L.T(controller.Session==null?"请先登录":"暂无线路，请更新服务器线路");test.Text=L.T(probing?"正在测试延迟…":"测试服务器延迟");test.Enabled=!controller.Connected&&!busy&&!controller.RenewalOpen&&controller.Nodes.Count>0;
		}
		void UpdateIcon() {
			// Icons are cached per theme, connection and mode, and the tray icon is reassigned
			// only when the cached instance differs.
			var key=Theme.Dark.ToString()+":"+controller.Connected+":"+controller.Mode;Icon value;if(!icons.TryGetValue(key,out value)){value=Brand.Icon(controller.Connected,controller.Mode,false);icons[key]=value;}if(tray.Icon!=value)tray.Icon=value;
			// NotifyIcon text is limited to 63 characters: a 70-character text keeps 62 and adds
			// "…", or 61 if a surrogate pair would be split.
			var text=L.T("河对岸云服务")+" · "+State()+" · "+L.Mode(controller.Mode);if(controller.Connected&&!string.IsNullOrWhiteSpace(controller.Active?.Name)){text+="\n"+controller.Active.Name.Replace('\r',' ').Replace('\n',' ');}if(text.Length>63){var keep=62;if(char.IsHighSurrogate(text[keep-1]))keep--;text=text.Substring(0,keep)+"…";}tray.Text=text;
		}
		/// <summary>
		/// Every menu action goes through here; ClientFailure messages reach the user, others get a
		/// generic message and a full log entry.
		/// </summary>
		async Task Safe(Func<Task> action) { try{await action();}catch(Exception ex){log.Write("tray-action",ex.ToString());Notice(ex is ClientFailure?ex.Message:"操作失败，请稍后重试");} }
		/// <summary>
		/// Only the two exact success texts are passed as true to the toast.
		/// </summary>
		void Notice(string text){if(!exiting)toast.Notify(text,text=="节点更新成功"||text=="更新河对岸配置文件成功");}
		/// <summary>
		/// The event may arrive off the UI thread, so it is marshalled and the offer rechecked; the
		/// diagnostics dialog is modal.
		/// </summary>
		void OfferLoopbackRepair(){if(exiting||dispatcher.IsDisposed||smoke!=null)return;dispatcher.BeginInvoke(new Action(()=>{if(exiting||!controller.CanOfferLoopbackRepair)return;menu.Close();log.Write("loopback-repair","diagnostics-opened-after-recovery");using(var repair=new QuarirelLoopbackRepair(true))repair.ShowDialog();}));}
		void ShowLogin() {
			// Reuses the open login window instead of creating a second one.
			if(exiting)return;if(loginWindow!=null&&!loginWindow.IsDisposed){loginWindow.Show();loginWindow.Activate();return;}
			// Exit from the login window is posted rather than run inline, so Quit runs outside
			// the window's event.
			loginWindow=new LoginWindow(controller);loginWindow.ExitRequested+=()=>{if(!exiting&&!dispatcher.IsDisposed)dispatcher.BeginInvoke(new Action(async()=>await Quit()));};loginWindow.Show();loginWindow.Activate();
		}
		void Committed(){if(exiting)return;dispatcher.BeginInvoke(new Action(()=>ShowAnnouncement(true)));}
		void ShowSettings(){if(settingsWindow!=null&&!settingsWindow.IsDisposed){settingsWindow.Show();settingsWindow.Activate();return;}settingsWindow=new SettingsWindow(controller,()=>ShowAnnouncement(false));settingsWindow.Show();}
		/// <summary>
		/// unread is true after a login commit, when a missing announcement is silent; from
		/// settings a missing one gives a notice.
		/// </summary>
		void ShowAnnouncement(bool unread){
			if(exiting)return;if(announcementWindow!=null&&!announcementWindow.IsDisposed){if(!unread)announcementWindow.Activate();return;}
			var ann=controller.Announcement(unread);if(ann==null){if(!unread)Notice("暂无网站公告");return;}
			// The catalog source is captured now, so marking uses the source the announcement came
			// from.
			var source=controller.Catalog.Source;announcementWindow=new AnnouncementWindow(ann);
			if(unread)announcementWindow.ContentReady+=()=>controller.MarkAnnouncementShown(ann,source);
			// A failure to mark the announcement as read is logged but not shown.
			announcementWindow.Acknowledged+=()=>{try{controller.MarkAnnouncement(ann,source);}catch(Exception ex){log.Write("announcement-read",ex.ToString());}};
			announcementWindow.Show();
		}
		/// <summary>
		/// Opens the renewal page at most once, and never while busy, probing or quitting.
		/// </summary>
		async Task Renew(){
			if(renewalWindow!=null&&!renewalWindow.IsDisposed){renewalWindow.Show();renewalWindow.Activate();return;}if(controller.Busy||probing||controller.RenewalOpen||exiting)return;var session=controller.Session;
			// Sub-accounts get a browser window with no page, only a message.
			if(session?.IsSubAccount==true){renewalWindow=new BrowserWindow(controller.Store.Root,null,controller.Catalog.Domains.Website,null,false,L.T("子账号请联系主账号持有人续费"));renewalWindow.Show();return;}
			var token=(string)session?.Login["token"];
			// Without a login token, the website opens in the external browser instead.
			if(string.IsNullOrEmpty(token)){ExternalBrowser.Open(ExternalBrowser.Website(controller.Catalog.Domains.Website));return;}
			var originalConnected=controller.Connected;var originalMode=controller.Mode;var switchFromTun=originalConnected&&originalMode==ConnectionMode.Tun;
			log.Write("renewal-proxy",new JObject{["stage"]="opening",["mode"]=originalMode.ToString(),["connected"]=originalConnected,["switch_from_tun"]=switchFromTun,["embedded_browser_direct"]=true}.ToString());
			// RenewalOpen blocks updates, latency tests and a second renewal until the window
			// closes or opening fails.
			controller.RenewalOpen=true;Changed();var opened=false;
			try{
				// A TUN connection is switched to automatic first, or disconnected if the switch
				// didn't take; if TUN routing is still up the renewal is refused.
				if(switchFromTun){await controller.ChangeMode(ConnectionMode.Automatic);if(exiting||!ReferenceEquals(controller.Session,session))return;if(!controller.Connected||controller.Mode!=ConnectionMode.Automatic)await controller.Disconnect("renewal-tun-switch-failed");if(TunWorker.TunReady())throw new ClientFailure("TUN 路由尚未关闭，请稍后重试官网续费");}
				// Any await may outlast a sign-out or account switch, so it aborts unless the same
				// session object remains.
				if(exiting||!ReferenceEquals(controller.Session,session))return;
				renewalWindow=new BrowserWindow(controller.Store.Root,ExternalBrowser.Renewal(controller.Catalog.Domains.Shop,token),controller.Catalog.Domains.Website,null,smoke!=null);
				// Once the window exists its closing clears RenewalOpen; otherwise the finally
				// block clears it.
				renewalWindow.FormClosed+=(s,e)=>{controller.RenewalOpen=false;Changed();log.Write("renewal-proxy","stage=closed; connected="+controller.Connected+"; mode="+controller.Mode);};renewalWindow.Show();opened=true;
			}finally{if(!opened){controller.RenewalOpen=false;Changed();}}
		}
		/// <summary>
		/// Dependent windows are closed after logout, and login is then shown directly.
		/// </summary>
		async Task SignOut(){await controller.Logout();renewalWindow?.Close();announcementWindow?.Close();ShowLogin();}
		void CopyProxy(){if(!controller.Connected||core.Port==0)return;var url="http://127.0.0.1:"+core.Port;Clipboard.SetText("$env:HTTP_PROXY='"+url+"'; $env:HTTPS_PROXY='"+url+"'; $env:ALL_PROXY='socks5h://127.0.0.1:"+core.Port+"'");Notice("代理命令已复制");}
		async Task TestLatency() {
			// Refused while connected, busy or renewing; probing then disables the related menu
			// items.
			if(probing||controller.Connected||controller.Busy||controller.RenewalOpen)return;probing=true;Changed();
			// At most four TCP connects run at once, each capped at 3000 ms; each result redraws
			// the menu, and the done notice appears only if no wait was cancelled.
			using(var parallel=new SemaphoreSlim(4))try{await Task.WhenAll(controller.Nodes.Where(n=>n.Protocol!="hy2").Select(async node=>{await parallel.WaitAsync(lifetime.Token);try{var wait=Stopwatch.StartNew();long? value=null;using(var tcp=new TcpClient()){try{var connect=tcp.ConnectAsync((string)node.Proxy["server"],(int)node.Proxy["port"]);if(await Task.WhenAny(connect,Task.Delay(3000,lifetime.Token))==connect){await connect;value=wait.ElapsedMilliseconds;}}catch{}}latency[node.Id]=value;Changed();}finally{parallel.Release();}}));Notice("延迟测试完成");}finally{probing=false;Changed();}
		}
		/// <summary>
		/// Waits for domains because the version URL comes from them.
		/// </summary>
		async Task CheckVersion(Task domains) {
			await domains;if(exiting)return;var offer=await VersionCheck.Fetch(transport,lifetime.Token,controller.Catalog.Domains.WindowsVersionUrl);if(offer==null||exiting)return;ShowUpdate(offer);
		}
		void ShowUpdate(UpdateOffer offer){
			if(exiting)return;if(updateWindow!=null&&!updateWindow.IsDisposed){updateWindow.Activate();return;}
			// Without a matching release the window gets a null install delegate.
			Func<IProgress<int>,CancellationToken,Task> install=null;var release=InstalledUpdate.SelectRelease(offer);
			// The linked token aborts staging on app shutdown or when the window cancels.
			if(release!=null)install=async(progress,cancel)=>{using(var linked=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token,cancel)){
				// Cancellation and shutdown errors are logged and swallowed; other errors are
				// logged and rethrown to the update window.
				try{await InstalledUpdate.StageAndExit(release,controller.Store.Root,progress,Quit,linked.Token,log);}catch(Exception ex)when(cancel.IsCancellationRequested||exiting){log.Write("client-upgrade","cancelled "+ex.GetType().Name);return;}catch(Exception ex){log.Write("client-upgrade",ex.ToString());throw;}
			}};
			updateWindow=new UpdateWindow(offer,install);updateWindow.Show();
		}
		/// <summary>
		/// exiting is set first so repeat calls and pending callbacks return; timers stop and the
		/// tray hides before shutdown.
		/// </summary>
		async Task Quit(Action onShutdown=null) {if(exiting)return;exiting=true;lifetime.Cancel();health.Stop();refresh.Stop();subscriptionRefresh.Stop();tray.Visible=false;
			// Windows close only after the controller shuts down, and Dispose runs before
			// ExitThread.
			try{await controller.Shutdown();onShutdown?.Invoke();renewalWindow?.Close();announcementWindow?.Close();updateWindow?.Close();settingsWindow?.Close();loginWindow?.CloseFromClient();toast.Close();tray.Visible=false;Dispose();ExitThread();}
			catch(Exception ex){if(disposed){ExitThread();return;}exiting=false;tray.Visible=smoke==null;log.Write("quit",ex.ToString());Notice("操作失败，请稍后重试");}
		}
		void OnApplicationExit(object sender,EventArgs e){Dispose();}
		/// <summary>
		/// Session end restores the system proxy without waiting for Quit.
		/// </summary>
		void OnWindowsSessionEnded(object sender, SessionEndedEventArgs e){try{core.RestoreProxyOnWindowsSessionEnd();}catch(Exception ex){log.Write("proxy-restore-session-end",ex.ToString());}}
		/// <summary>
		/// The disposed flag makes this run once; static SystemEvents handlers are removed, since
		/// they would otherwise keep this object reachable.
		/// </summary>
		protected override void Dispose(bool disposing){if(disposing&&!disposed){disposed=true;exiting=true;tray.Visible=false;tray.Dispose();Application.ApplicationExit-=OnApplicationExit;SystemEvents.SessionEnded-=OnWindowsSessionEnded;Application.RemoveMessageFilter(this);SystemEvents.UserPreferenceChanged-=OnTheme;controller.Changed-=Changed;controller.Notice-=Notice;controller.LoginCommitted-=Committed;controller.LoopbackRepairSuggested-=OfferLoopbackRepair;lifetime.Cancel();health.Dispose();refresh.Dispose();subscriptionRefresh.Dispose();menu.Dispose();dispatcher.Dispose();toast.Dispose();foreach(var icon in icons.Values)icon.Dispose();icons.Clear();lifetime.Dispose();}base.Dispose(disposing);}
		/// <summary>
		/// Theme events may arrive on another thread; a BeginInvoke failure after handle loss is
		/// ignored.
		/// </summary>
		void OnTheme(object sender,UserPreferenceChangedEventArgs e){if(!dispatcher.IsDisposed){try{dispatcher.BeginInvoke(new Action(()=>{foreach(Form open in Application.OpenForms)Theme.Apply(open);Changed();}));}catch{}}}
		public bool PreFilterMessage(ref Message message) {
			// Only that message code counts, and only with Ctrl alone held; Ctrl+Shift
			// combinations pass through.
			if(message.Msg!=0x100||Control.ModifierKeys!=Keys.Control)return false;Keys key=(Keys)message.WParam.ToInt32();
			// Returning true consumes the key, even when Ctrl+T does nothing because stopping is
			// disabled.
			if(key==Keys.T){if(stopProxy.Enabled)Safe(()=>controller.Disconnect("user-shortcut"));return true;}
			if(key==Keys.E){CopyProxy();return true;}if(key==Keys.Oemcomma){ShowSettings();return true;}if(key==Keys.Q){Quit();return true;}return false;
		}
		/// <summary>
		/// Saves rendering checks beside the smoke path, throwing if any assertion fails, then
		/// quits.
		/// </summary>
		async Task Smoke() {
			var folder=Path.GetDirectoryName(smoke);Directory.CreateDirectory(folder);
			// The stopped icon is rendered once; connected icons are rendered for each mode.
			using(var icon=Brand.Icon(false,ConnectionMode.Automatic,false,256))using(var bitmap=icon.ToBitmap())bitmap.Save(Path.Combine(folder,"icon-stopped.png"));
			foreach(ConnectionMode mode in Enum.GetValues(typeof(ConnectionMode)))using(var icon=Brand.Icon(true,mode,false,256))using(var bitmap=icon.ToBitmap())bitmap.Save(Path.Combine(folder,"icon-"+mode+".png"));
			using(var loginPreview=new LoginWindow(controller)) {
				loginPreview.Show();await Task.Delay(200);Capture(loginPreview,smoke);
				ShowUpdate(new UpdateOffer{Version="99.0.0",Url="https://example.test/client",Notes=L.Chinese?"更新提示不阻塞登录窗口。":"The update notice does not block sign-in."});
				// The update notice must be non-modal and leave the login window enabled, both in
				// WinForms and at the window level.
				await Task.Delay(100);if(updateWindow.Modal||!loginPreview.Enabled||!Ui.IsWindowEnabled(loginPreview.Handle))throw new InvalidOperationException("Update notice blocked the login window");
				// Closing login must dispose it while the update notice is open.
				Capture(updateWindow,Path.Combine(folder,"update.png"));loginPreview.Close();if(!loginPreview.IsDisposed)throw new InvalidOperationException("Login could not close while update notice was open");updateWindow.Close();
			}
			ShowSettings();await Task.Delay(200);Capture(settingsWindow,Path.Combine(folder,"settings.png"));settingsWindow.Close();
			using(var sourcePreview=new SourceWindow(controller.Catalog)){sourcePreview.Show();await Task.Delay(100);Capture(sourcePreview,Path.Combine(folder,"source.png"));sourcePreview.Close();}
			using(var renewalPreview=new BrowserWindow(controller.Store.Root,"https://example.test","https://example.test",null,true)){renewalPreview.Show();await Task.Delay(100);Capture(renewalPreview,Path.Combine(folder,"renewal.png"));renewalPreview.Close();}
			var announcement=new JObject{["date"]="2026-11-01 12:00:00",
				["origin"]="https://example.test",
				["content"]=L.Chinese
					?"<h2>河对岸云服务公告</h2><p>欢迎使用河对岸云服务客户端。</p><p>公告正文现在直接显示，无需等待浏览器加载。</p><p><a href='/user/tutorial'>查看使用教程</a></p>"
					:"<h2>Quarirel Cloud Announcement</h2><p>Welcome to Quarirel Cloud.</p><p>This content is rendered natively, without waiting for a browser.</p><p><a href='/user/tutorial'>Read the guide</a></p>"};
			using(var announcementPreview=new AnnouncementWindow(announcement)){announcementPreview.Show();await Task.Delay(100);if(string.IsNullOrWhiteSpace(announcementPreview.VisibleContent))throw new InvalidOperationException("Announcement rendered empty");Capture(announcementPreview,Path.Combine(folder,"announcement.png"));announcementPreview.Close();}
			toast.Notify("节点更新成功",true);await Task.Delay(100);Capture(toast,Path.Combine(folder,"notification.png"));
			// The toast must sit 18 pixels from the bottom-right corner of the working area under
			// the cursor.
			var workingArea=Screen.FromPoint(Cursor.Position).WorkingArea;if(workingArea.Bottom-toast.Bottom!=18||workingArea.Right-toast.Right!=18)throw new InvalidOperationException("Notification is not bottom-right aligned");toast.Hide();
			toast.Notify(L.Chinese?"当前线路连接失败，请尝试切换其他线路，或稍后重新连接。":"Unable to connect to this server. Try selecting another server or reconnecting later.",false);await Task.Delay(100);Capture(toast,Path.Combine(folder,"notification-detail.png"));toast.Hide();
			menu.Show(new Point(100,100));await Task.Delay(200);Capture(menu,Path.Combine(folder,"tray-menu.png"));menu.Close();
			// Ends the smoke run through the normal quit path.
			await Quit();
		}
		/// <summary>
		/// Saves the control's current image to file, at the control's full size.
		/// </summary>
		static void Capture(Control control,string file) {
			using(var bitmap=new Bitmap(control.Width,control.Height)){
				// Mono's DrawToBitmap paints only the background, so off Windows the window is
				// copied from the screen, clamped to it (X11 refuses a region past its edge).
				if(Environment.OSVersion.Platform==PlatformID.Win32NT)control.DrawToBitmap(bitmap,new Rectangle(Point.Empty,control.Size));else{var o=control.PointToScreen(Point.Empty);var r=Rectangle.Intersect(new Rectangle(o,control.ClientSize),Screen.PrimaryScreen.Bounds);using(var g=Graphics.FromImage(bitmap))g.CopyFromScreen(r.X,r.Y,0,0,r.Size);}
				bitmap.Save(file);}
		}
	}
}
