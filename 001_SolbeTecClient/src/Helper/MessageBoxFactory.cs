/*
 * Wraps MessageBox.Show so that each box has the application's main window as its owner and an
 * icon chosen by the method name: Hand for error, Asterisk for info, Question for question and
 * Exclamation for warning. The two-argument overloads show a single OK button with OK as the
 * default result. The four-argument overloads let the caller choose the buttons and the default
 * result. Each method returns the result of the shown box.
 */
using System.Windows;

namespace SolbeTec.Client.Helper
{
    public class MessageBoxFactory
    {
        public static MessageBoxResult ShowErrorBox(string caption, string text)
        {
            // MessageBox.Show takes the message text before the caption, the reverse of this
            // method's parameter order.
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              MessageBoxButton.OK,
                                              MessageBoxImage.Hand,
                                              MessageBoxResult.OK);
        }

        public static MessageBoxResult ShowInfoBox(string caption, string text)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              MessageBoxButton.OK,
                                              MessageBoxImage.Asterisk,
                                              MessageBoxResult.OK);
        }

        public static MessageBoxResult ShowQuestionBox(string caption, string text)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              MessageBoxButton.OK,
                                              MessageBoxImage.Question,
                                              MessageBoxResult.OK);
        }

        public static MessageBoxResult ShowWarningBox(string caption, string text)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              MessageBoxButton.OK,
                                              MessageBoxImage.Exclamation,
                                              MessageBoxResult.OK);
        }

        /// <summary>
        /// The result argument becomes the box's default result, so it should match one of the
        /// chosen buttons, for example YesNo with No.
        /// </summary>
        public static MessageBoxResult ShowErrorBox(string caption, string text, MessageBoxButton buttons, MessageBoxResult result)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              buttons,
                                              MessageBoxImage.Hand,
                                              result);
        }

        public static MessageBoxResult ShowInfoBox(string caption, string text, MessageBoxButton buttons, MessageBoxResult result)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              buttons,
                                              MessageBoxImage.Asterisk,
                                              result);
        }

        /// <summary>
        /// The caller picks buttons such as YesNo and reads the answer from the return value,
        /// unlike the short overload, which offers only OK.
        /// </summary>
        public static MessageBoxResult ShowQuestionBox(string caption, string text, MessageBoxButton buttons, MessageBoxResult result)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              buttons,
                                              MessageBoxImage.Question,
                                              result);
        }

        public static MessageBoxResult ShowWarningBox(string caption, string text, MessageBoxButton buttons, MessageBoxResult result)
        {
            return MessageBox.Show(Application.Current.MainWindow, text, caption,
                                              buttons,
                                              MessageBoxImage.Exclamation,
                                              result);
        }
    }
}
