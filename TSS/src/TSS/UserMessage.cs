/*
 * Holds one notification shown to the user, raised either by a plugin or, when no plugin is given,
 * by the application itself, together with its title, text, flags and severity. OwnerID reduces
 * the origin to a number: the plugin's DisplayOrder, or uint.MaxValue for the application, which
 * matches N_OWNER_TSS. Icon turns the severity into the balloon tooltip icon for display. Equals
 * and != both route through the static == operator, which compares owner number and content rather
 * than object identity, so two separately built messages with the same owner and text count as the
 * same message.
 */
using System.Windows.Forms;
using System.Windows.Interop;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ServiceProcess;

using PluginLib;

namespace TSS
{
    #region Strings

    /// <summary>
    /// This class is used to control TSSForm User messages. It will distinguish between the various plugins' messages as well as the TSS software.
    /// </summary>
    class UserMessage
    {
        /// <summary>
        /// When displaying a UserMessage, this value is used to determine if the message originated with the TSS software instead of a plugin
        /// </summary>
        public const uint N_OWNER_TSS = uint.MaxValue;

        /// <summary>
        /// Plugin
        /// </summary>
        private Plugin m_plugin;

        /// <summary>
        /// Title string
        /// </summary>
        private string m_sTitle;

        /// <summary>
        /// Message string
        /// </summary>
        private string m_sMessage;

        /// <summary>
        /// UserMessageFlags
        /// </summary>
        private UserMessageFlags m_nMessageFlags;

        /// <summary>
        /// SeverityLevel
        /// </summary>
        private SeverityLevel m_nSeverityLevel;

        /// <summary>
        /// Trace source
        /// </summary>
        private static TraceSource tsTracer = new TraceSource("TSS.TSSForm");

        #region Getters/Setters

        /// <summary>
        /// Plugin
        /// </summary>
        /// <value>
        ///  Sets Plugin.
        /// </value>
        public Plugin Plugin
        {
            get
            {
                return this.m_plugin;
            }
            // Changing the plugin changes OwnerID and the hash code, so a message should not be
            // altered this way while it sits in a hashed collection or is being compared against
            // others.
            set
            {
                this.m_plugin = value;
            }
        }

        /// <summary>
        /// Title string
        /// </summary>
        /// <value>
        ///  Sets and returns Title string
        /// </value>
        public string Title
        {
            get
            {
                return this.m_sTitle;
            }
            // Title takes part in equality and in the hash code, so the same caution as for Plugin
            // applies when setting it on a message already stored in a collection.
            set
            {
                this.m_sTitle = value;
            }
        }

        /// <summary>
        /// Message string
        /// </summary>
        /// <value>
        ///  Sets Message string.
        /// </value>
        public string Message
        {
            get
            {
                return this.m_sMessage;
            }
            set
            {
                this.m_sMessage = value;
            }
        }

        /// <summary>
        /// UserMessageFlags
        /// </summary>
        /// <value>
        ///  Sets and returns UserMessageFlags
        /// </value>
        public UserMessageFlags MessageFlags
        {
            get
            {
                return this.m_nMessageFlags;
            }
            set
            {
                this.m_nMessageFlags = value;
            }
        }

        /// <summary>
        /// SeverityLevel
        /// </summary>
        /// <value>
        ///  Sets and returns SeverityLevel
        /// </value>
        public SeverityLevel SeverityLevel
        {
            get
            {
                return this.m_nSeverityLevel;
            }
            set
            {
                this.m_nSeverityLevel = value;
            }
        }

        /// <summary>
        /// Returns the ID of the plugin that created this message.
        /// </summary>
        /// <value>
        /// Returns the ID of the plugin that created this message.
        /// </value>
        public uint OwnerID
        {
            get
            {
                // A null plugin marks a message from the application itself and yields
                // uint.MaxValue, the value of N_OWNER_TSS; a plugin with DisplayOrder 3 yields 3.
                return (this.m_plugin != null ? this.m_plugin.DisplayOrder : uint.MaxValue);
            }
        }

        /// <summary>
        /// Returns the appropriate ToolTipIcon for this message.
        /// </summary>
        /// <value>
        /// Returns the appropriate ToolTipIcon for this message.
        /// </value>
        public ToolTipIcon Icon
        {
            get
            {
                // Starting from None means any severity other than Info, Warning or Error matches
                // no case and the balloon shows no icon.
                ToolTipIcon nIcon = ToolTipIcon.None;

                switch (this.m_nSeverityLevel)
                {
                    case SeverityLevel.Info:
                        nIcon = ToolTipIcon.Info;
                        break;

                    case SeverityLevel.Warning:
                        nIcon = ToolTipIcon.Warning;
                        break;

                    case SeverityLevel.Error:
                        nIcon = ToolTipIcon.Error;
                        break;
                }
                return nIcon;
            }
        }

        #endregion Getters/Setters

        /// <summary>
        /// TSS Message
        ///
        /// This function is a constructor for the UserMessage class. It takes in plugin, a string for the title, a string for the message, UserMessageFlags, and SeverityLevel and
        /// assigns those properties to the UserMessage.
        /// </summary>
        public UserMessage(Plugin plugin, string sTitle, string sMessage, UserMessageFlags nMessageFlags, SeverityLevel nSeverity)
        {
            // Values are stored as given with no checks; passing a null plugin is how a message is
            // marked as coming from the application.
            this.m_plugin = plugin;
            this.m_sTitle = sTitle;
            this.m_sMessage = sMessage;
            this.m_nMessageFlags = nMessageFlags;
            this.m_nSeverityLevel = nSeverity;
        }

        /// <summary>
        /// Checks that the message passed into the function is a UserMessage and if it is, passes the UserMessage to the operator== function
        /// </summary>
        /// <param name="obj">
        /// obj is checked and if it is a UserMessage it is passed to the operator== function.
        /// </param>
        /// <value>
        ///  Returns true if the message passed in is a UserMessage and is equal to the current UserMessage. Returns false otherwise.
        /// </value>
        public override bool Equals(object obj)
        {
            bool isEqual = false;
            // The is test is false for null, so Equals(null) returns false; a matching object is
            // cast and handed to the == operator so both paths share one comparison.
            if (obj is UserMessage)
            {
                isEqual = (this == (UserMessage)obj);
            }
            return isEqual;
        }

        /// <summary>
        /// A method for comparing two user messages.
        /// </summary>
        /// <param name="umsg1">
        /// First UserMessage compared in the operator function
        /// </param>
        /// <param name="umsg2">
        /// Second UserMessage compared in the operator function
        /// </param>
        /// <value>
        ///  Returns true if the messages have the same OwnerID, title, message, MessageFlags, and SeverityLevel. Returns false otherwise.
        /// </value>
        public static bool operator == (UserMessage umsg1, UserMessage umsg2)
        {
            bool isEqual = false;

            // Casting to object forces a reference comparison; without the casts this line would
            // call the same operator again and recurse until the stack overflows. It also makes
            // two null operands equal.
            if ((object)umsg1 == (object)umsg2)
            {
                isEqual = true;
            }
            else if ((object)umsg1 == null || (object)umsg2 == null)
            {
                // Exactly one null operand means the messages differ.
                isEqual = false;
            }
            else if (umsg1.GetType() != umsg2.GetType())
            {
                // Runtime types must match exactly, so an instance of a derived type never equals
                // a base instance even with identical fields. Past this check, fields are
                // compared: strings by value, and owners by number, so messages tied to different
                // plugin objects with the same DisplayOrder count as equal.
                isEqual = false;
            }
            else
            {
                /// Ignore *m_plugin* since it'll be much easier (and the results will be equivalent) to just compare OwnerID
                isEqual = (umsg1.OwnerID == umsg2.OwnerID
                        && umsg1.m_sTitle == umsg2.m_sTitle
                        && umsg1.m_sMessage == umsg2.m_sMessage
                        && umsg1.m_nMessageFlags == umsg2.m_nMessageFlags
                        && umsg1.m_nSeverityLevel == umsg2.m_nSeverityLevel);
            }

            return isEqual;
        }

        /// <summary>
        /// Checks if the message passed in is the same UserMessage or not
        /// </summary>
        /// <param name="umsg1">
        /// First UserMessage compared in the operator function
        /// </param>
        /// <param name="umsg2">
        /// Second UserMessage compared in the operator function
        /// </param>
        /// <value>
        ///  Returns true if the message is not the same UserMessage. Returns false otherwise
        /// </value>
        public static bool operator != (UserMessage umsg1, UserMessage umsg2)
        {
            // Negating == keeps the null handling and field comparison in one place; two null
            // operands give false here.
            return !(umsg1 == umsg2);
        }

        /// <summary>
        /// A method for creating a hashcode for a user message.
        /// </summary>
        /// <value>
        ///  Returns an integer calculated from getting hashcode of the owner ID, title, message, message flags, and severity level of the UserMessage
        /// </value>
        public override int GetHashCode()
        {
            // The owner contributes its OwnerID hash, as == compares owners by number, and the five
            // hashes are simply added. Because addition does not depend on order, swapping title
            // and message text gives the same value. Title and message are dereferenced directly,
            // so both must be non-null before a message is hashed or stored in a hashed
            // collection.
            return (this.OwnerID.GetHashCode() +
                        this.m_sTitle.GetHashCode() +
                        this.m_sMessage.GetHashCode() +
                        this.m_nMessageFlags.GetHashCode() +
                        this.m_nSeverityLevel.GetHashCode());
        }
    }
    #endregion

}
