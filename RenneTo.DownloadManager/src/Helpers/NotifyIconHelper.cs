/*
 * Puts a tray icon with a right-click menu in the notification area and turns menu clicks into
 * public events for the owner to handle. The "Always on top" item flips the WPF main window's
 * Topmost flag itself. The folder, update, auto-run, show and exit items only re-raise their click
 * as the matching event, and a left click on the icon also raises Show. The menu and icon share
 * one container, so Dispose removes both.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Properties;
using IContainer = System.ComponentModel.IContainer;

namespace RenneTo.DownloadManager.Helpers
{
    public class NotifyIconHelper : IDisposable
    {
        #region Events

        public event EventHandler Show;
        public event EventHandler AddAutoRun;
        public event EventHandler RemoveAutoRun;
        public event EventHandler AppFolder;
        public event EventHandler DataFolder;
        public event EventHandler CheckUpdates;
        public event EventHandler Exit;

        #endregion

        #region Variables

        private readonly IContainer _container;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _contextMenu;
        private readonly IApplicationService _applicationService;

        #endregion

        public NotifyIconHelper(string applicationTitle, IApplicationService applicationService)
        {
            // Assigned first because CheckAutoRun, called while the menu is built, reads it; the
            // constructor also reads Application.Current.MainWindow, so a null main window throws
            // here.
            _applicationService = applicationService;

            _container = new Container();

            // TopMost
            var topMost = new ToolStripMenuItem("Always on top", null, TopMostInternal)
            {
                Checked = System.Windows.Application.Current.MainWindow.Topmost,
                CheckOnClick = true,
            };

            // Auto-run
            var autoRun = new ToolStripMenuItem("AutoRun", null, AutoRunEvent)
            {
                Checked = CheckAutoRun(),
                CheckOnClick = true,
            };

            // Create menu
            _contextMenu = new ContextMenuStrip(_container);
            // The version text goes first and is disabled below, so it reads as a label; "-"
            // entries become separators.
            _contextMenu.Items.Add(Constants.ApplicationVersion);
            _contextMenu.Items.Add("-");
            _contextMenu.Items.Add("Check Updates", null, CheckUpdatesInternal);
            _contextMenu.Items.Add(topMost);
            _contextMenu.Items.Add("-");
            _contextMenu.Items.Add("Open App folder", null, AppFolderInternal);
            _contextMenu.Items.Add("Open Data folder", null, DataFolderInternal);
            _contextMenu.Items.Add(autoRun);
            _contextMenu.Items.Add("Show", null, ShowEvent);
            _contextMenu.Items.Add("-");
            _contextMenu.Items.Add("Exit", null, ExitInternal);
            // Index 0 is the version entry, so inserting an item ahead of it would disable the
            // wrong entry.
            _contextMenu.Items[0].Enabled = false;

            // Create
            _notifyIcon = new NotifyIcon(_container)
            {
                Icon = Resources.IconTray,
                ContextMenuStrip = _contextMenu,
                Visible = true,
                Text = applicationTitle
            };

            _notifyIcon.MouseClick += OnShowMouseClick;
        }

        public void Dispose()
        {
            _container?.Dispose();
        }

        private void TopMostInternal(object sender, EventArgs e)
        {
            System.Windows.Application.Current.MainWindow.Topmost = !System.Windows.Application.Current.MainWindow.Topmost;
        }

        private void AppFolderInternal(object sender, EventArgs e)
        {
            AppFolder?.Invoke(sender, e);
        }
        
        private void DataFolderInternal(object sender, EventArgs e)
        {
            DataFolder?.Invoke(sender, e);
        }
        
        private void CheckUpdatesInternal(object sender, EventArgs e)
        {
            CheckUpdates?.Invoke(sender, e);
        }

        private void ExitInternal(object sender, EventArgs e)
        {
            Exit?.Invoke(sender, e);
        }

        private void ShowEvent(object sender, EventArgs e)
        {
            Show?.Invoke(sender, e);
        }

        private void AutoRunEvent(object sender, EventArgs e)
        {
            // With CheckOnClick, WinForms flips Checked before Click is raised, so checked here
            // means auto-run was just turned on.
            if (((ToolStripMenuItem)sender).Checked)
            {
                AddAutoRun?.Invoke(sender, e);
            }
            else
            {
                RemoveAutoRun?.Invoke(sender, e);
            }
        }

        private void OnShowMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Here sender is the NotifyIcon and e is a MouseEventArgs, unlike ShowEvent, where
                // sender is the menu item.
                Show?.Invoke(sender, e);
            }
        }

        private bool CheckAutoRun()
        {
            var autoRunLnk = _applicationService.GetAutoRunLnkName();
            // The auto-run item starts checked only if the shortcut file exists at the path from
            // the service; this is read once, at construction.
            return System.IO.File.Exists(autoRunLnk);
        }
    }
}
