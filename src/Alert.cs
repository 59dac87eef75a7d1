/*
 * Sends throttled plain-text email alerts listing the database errors held in LocalMonitor.local,
 * through one shared static SmtpClient. configSMTP sets credentials, host, port and SSL on that
 * client. sendAlertEmail builds the subject and body and hands them to sendEmail. SMTPSettings
 * copies the static settings into an instance.
 */
using System;
using System.Net.Mail;

namespace DSAssist
{
    public class Alert
    {
        public static SmtpClient smtp = new SmtpClient();
        public static bool isConfigured = false;
        public static bool isEnabled = false;
        public static string username = "";
        public static string password = "";
        public static string server = "";
        public static int port = 25;
        public static int triggerAlert = 1;
        /// <summary>
        /// Minimum gap between alerts in minutes; the default 60 * 24 = 1440 is one day.
        /// </summary>
        public static int minutesAlert = 60 * 24;
        public static string from = "";
        public static string to = "";

        /// <summary>
        /// MinValue lets the first throttle check pass, since the gap from it far exceeds any
        /// minutesAlert.
        /// </summary>
        public static DateTime lastAlert = DateTime.MinValue;

        public static void sendAlertEmail()
        {
            // Throttle example: with minutesAlert 1440 and a last alert 10 hours ago, 600 < 1440,
            // so nothing is sent.
            if ((DateTime.UtcNow - lastAlert).TotalMinutes < minutesAlert)
            {
                return;
            }

            string subject = "DualShield Assistant - Database Errors Detected on ";
            string body = "";

            int index = 0;
            int loopCounter = 0;

            foreach (string error in LocalMonitor.local.errors)
            {
                // The first null slot ends the list, and later slots are not read.
                if (error is null) break;

                if (!subject.Contains(LocalMonitor.local.errorOrigin[index])) subject += LocalMonitor.local.errorOrigin[index] + " ";
                // An error whose text already appears in the body is listed only once, and the
                // numbering stays consecutive.
                if (body.Contains(error) == false)
                {
                    body += "  " + (loopCounter + 1) + ".   " + LocalMonitor.local.errorOrigin[index] + " :: " + error + "\r\n";
                    loopCounter++;
                }
                index++;
            }
            body += "\r\nMore details can be found on the monitoring console at http://" + System.Net.Dns.GetHostName() + ":8097";


            try
            {
                // lastAlert advances only when at least one error was listed and the send
                // succeeded, so a failed send is tried again on the next call.
                if (loopCounter > 0 && sendEmail(subject, body)) lastAlert = DateTime.UtcNow;
            }

            catch (Exception e)
            {
                DataStore.WriteLog("Failed to Send Alert : " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        public static bool sendEmail(string subject, string body)
        {
            try
            {
                MailMessage mailMsg = new MailMessage(from, to);
                mailMsg.Subject = subject;
                mailMsg.Body = body;
                mailMsg.IsBodyHtml = false;

                smtp.Send(mailMsg);
                return true;
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Failed to Send Alert : " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }

        }

        public static void configSMTP(string username, string password, string server, int port)
        {
            smtp.Timeout = 20000;
            Alert.username = username;
            Alert.password = password;
            Alert.server = server;
            Alert.port = port;

            // An empty username switches to default credentials and clears any earlier explicit
            // ones.
            if (username.Length == 0)
            {
                smtp.UseDefaultCredentials = true;
                smtp.Credentials = null;
            }
            else
            {
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = new System.Net.NetworkCredential(username, password);
            }
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
            if (server.Length > 0) smtp.Host = server;
            smtp.Port = port;
            // SSL depends on the port number alone: 587 turns it on, and any other port turns it
            // off.
            if (port == 587) smtp.EnableSsl = true;
            else smtp.EnableSsl = false;

            isConfigured = true;
        }
    }

    public class SMTPSettings
    {
        public bool isEnabled;
        public string username;
        public string server;
        public int port;
        public int triggerAlert;
        public int minutesAlert;
        public string from;
        public string to;

        /// <summary>
        /// Copies the static settings when it is constructed; the password is not among the copied
        /// fields, and later changes to Alert do not reach this copy.
        /// </summary>
        public SMTPSettings()
        {
            isEnabled = Alert.isEnabled;
            username = Alert.username;
            server = Alert.server;
            port = Alert.port;
            triggerAlert = Alert.triggerAlert;
            minutesAlert = Alert.minutesAlert;
            from = Alert.from;
            to = Alert.to;
        }
    }
}
