/*
 * Shows the tag card for a message as a modal dialog and returns the KIZ the message holds once it
 * closes.
 */
namespace LabelArm.KIZ
{
    class Win
    {
        public static string AskKIZ(MessageTagData msg)
        {
            WinTagCard wnd = new WinTagCard(msg);
            wnd.DataContext = msg;
            wnd.ShowDialog();
            return msg.KIZ;
        }
    }
}
