/*
 * Holds an item's ID, type and state as a mutable record and derives a one-letter code from the
 * type. Values are stored exactly as given, without validation.
 */
using System;

namespace TMachInfo
{
    public class ItemStatus
    {
        /// <summary>
        /// States carry explicit integer values 0 through 4.
        /// </summary>
        public enum eItemState
        {
            NotApplicable = 0,
            Presented = 1,
            Viewed = 2,
            Downloaded = 3,
            Installed = 4
        }
        public enum eItemType
        {
            Alert = 0,
            SoftwareUpdate = 1,
        };
        private String m_sItemID;
        public String ItemID
        {
            get
            {
                return m_sItemID;
            }
            set
            {
                m_sItemID = value;
            }
        }

        private eItemType m_itemType;
        public eItemType Type
        {
            get
            {
                return m_itemType;
            }
            set
            {
                m_itemType = value;
            }
        }
        /// <summary>
        /// Alert maps to 'a' and SoftwareUpdate to 's'. Any other value, possible through a cast
        /// such as (eItemType)5, throws NotSupportedException when this property is read.
        /// </summary>
        public char TypeAsChar
        {
            get
            {
                Char cType;
                switch (m_itemType)
                {
                    case eItemType.Alert:
                        cType = 'a';
                        break;
                    case eItemType.SoftwareUpdate:
                        cType = 's';
                        break;
                    default:
                        throw new NotSupportedException("Unrecognized eTypeType value!");
                }
                return cType;
            }
        }

        private eItemState m_itemState;
        public eItemState State
        {
            get
            {
                return m_itemState;
            }
            set
            {
                m_itemState = value;
            }
        }

        /// <summary>
        /// Stores the arguments unchanged, including a null ID or an out-of-range enum value. A bad
        /// type only surfaces when TypeAsChar is read.
        /// </summary>
        public ItemStatus(String sItemID, eItemType itemType, eItemState itemState)
        {
            m_sItemID = sItemID;
            m_itemType = itemType;
            m_itemState = itemState;
        }
    }
}
