/*
 * Runs as a Windows service: on start it loads stored data, starts a one-second timer that calls
 * LocalMonitor.checkLocal and Backup.ScheduledBackup on each tick, and launches the HTTP server on
 * its own thread. On stop it disables the timer and clears LocalMonitor.isRunning.
 */
using DSAssist.Models;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using System.Threading;

namespace DSAssist
{
    public class DSAssistService : ServiceBase
    {
        System.Timers.Timer timer;
        private System.ComponentModel.IContainer components;

        public DSAssistService()
        {

            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                DataStore.readAll();

                timer = new System.Timers.Timer();
                // Both handlers are attached to the same Elapsed event; System.Timers.Timer raises
                // Elapsed on thread-pool threads, so ticks can overlap if a handler runs longer
                // than a second.
                timer.Elapsed += new ElapsedEventHandler(LocalMonitor.checkLocal);
                timer.Elapsed += new ElapsedEventHandler(Backup.ScheduledBackup);
                timer.Enabled = true;
                timer.Interval = 1000;

                DataStore.WriteLog("DS Monitor Service Started");

                Thread thread = new Thread(() => HTTPServer.serverStart());
                thread.Start();
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error in DSAssist Service: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        protected override void OnStop()
        {
            // If OnStart failed before the timer was created, timer is null here.
            if (timer != null) timer.Enabled = false;
            DataStore.WriteLog("DS Monitor Service Stopped");
            LocalMonitor.isRunning = false;
        }

        public void setInterval(int i)
        {
            // Expects OnStart to have created the timer first; before that, timer is null and this
            // line throws.
            timer.Interval = i;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
