/*
 * Sends one SMS through a SOAP web service. The service URL, account name, PIN, message text and
 * recipient number all come from task settings and are placeholder-expanded. The generated service
 * proxy is pointed at the chosen URL, given a recipient and a message, and disposed after the
 * single call.
 */
using System;
using System.Text;
using Belverel.Backup.SmsSvs;

namespace Belverel.Backup
{   
    [Task("CSoftSMS")]
    public class CSoftSMS : TaskAction
    {
        public CSoftSMS()
        {
        }

        public override int Execute(Task task)
        {
            // An SmsUrl setting overrides the built-in service address.
            NV smsUrl = task.FindOptionalParameter("SmsUrl", "https://www.csoft.co.uk/sendsms4");
            NV smsUsername = task.FindRequiredParameter("SmsUsername");
            NV smsPin = task.FindRequiredParameter("SmsPin");
            NV smsMessage = task.FindRequiredParameter("SmsMessage");
            NV smsNumber = task.FindRequiredParameter("SmsNumber");

            string url = ExpandControlCommands(task, smsUrl.GetString());

            string responseMessage = string.Empty;
            string responseData = string.Empty;

            using (Belverel.Backup.SmsSvs.Service service = new Belverel.Backup.SmsSvs.Service())
            {
                service.Url = url;

                Recipient recipient = new Recipient();
                recipient.SendTo = ExpandControlCommands(task, smsNumber.GetString());

                Message message = new Message();
                message.TextMessage = ExpandControlCommands(task, smsMessage.GetString());

                Reserved reservedNum = new Reserved();

                try
                {
                    // The values returned by reference are not inspected; success means the call
                    // returned without an exception, which yields 0.
                    service.SubmitMessage(ExpandControlCommands(task, smsUsername.GetString()),
                        ExpandControlCommands(task, smsPin.GetString()),
                        recipient,
                        message,
                        "csoft.co.uk",
                        ref responseMessage,
                        ref reservedNum,
                        out responseData);

                    return 0;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }
    }
}
