/*
 * Carries the content of a yes/no confirmation dialog: a title, a question, captions for the two
 * buttons, and a timeout in seconds. Each property passes straight through to its field with no
 * validation. Until they are set, the strings stay null and the timeout stays zero.
 */
namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    public class UserConfirmDialogSettings
    {
        private string title;
        private string question;
        private string yesCaption;
        private string noCaption;
        /// <summary>
        /// Any int is accepted, so zero or a negative count is stored exactly as given.
        /// </summary>
        private int timeoutSeconds;

        public UserConfirmDialogSettings()
        {
        }

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public string Question
        {
            get
            {
                return this.question;
            }
            set
            {
                this.question = value;
            }
        }

        /// <summary>
        /// The two captions are set separately, so one can be filled while the other is still null.
        /// </summary>
        public string YesCaption
        {
            get
            {
                return this.yesCaption;
            }
            set
            {
                this.yesCaption = value;
            }
        }

        public string NoCaption
        {
            get
            {
                return this.noCaption;
            }
            set
            {
                this.noCaption = value;
            }
        }

        public int TimeoutSeconds
        {
            get
            {
                return this.timeoutSeconds;
            }
            set
            {
                this.timeoutSeconds = value;
            }
        }
    }
}
