/*
 * Data types for in-app messages, kept XML-serializable: InAppMessage holds a message with its
 * targeting, expiry, display rules and action buttons, InAppMessageActionButton holds one button's
 * text and target, and InAppMessageRead pairs a message with the action the user took. A message's
 * read state lives only in DateDisplayed, which MarkRead stamps and IsRead tests. Messages count
 * as equal when their MessageID matches, whatever their other fields hold.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace APICommon.InAppMessaging
{
    /// <summary>
    /// A message queued by the backend for display in the application; MessageURL is the page the
    /// message dialog shows.
    /// </summary>
    [Serializable]
    public class InAppMessage
    {
        public string MessageID { get; set; }
        public DateTime MessageDate { get; set; }
        public TargetPlatforms TargetPlatform { get; set; }
        [XmlIgnore]
        public Version TargetVersion { get; set; }

        /// <summary>
        /// TargetVersion as text for XmlSerializer, which can't write a Version.
        /// </summary>
        [XmlElement("TargetVersion")]
        public string TargetVersionText
        {
            // Null maps to null both ways; "1.2.3" becomes Version 1.2.3 and back, while text that
            // is not a version makes new Version throw while reading.
            get { return TargetVersion == null ? null : TargetVersion.ToString(); }
            set { TargetVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }
        public ExpirationCriterias ExpirationCriteria { get; set; }
        public DisplayCriterias DisplayCriteria { get; set; }
        public string MessageURL { get; set; }
        public DateTime DateExpired { get; set; }
        public List<InAppMessageActionButton> ActionButtons { get; set; }
        public DateTime DateDisplayed { get; set; }

        /// <summary>
        /// XmlSerializer needs this constructor; the empty list keeps ActionButtons from being null
        /// until the serializer fills it.
        /// </summary>
        public InAppMessage()
        {
            ActionButtons = new List<InAppMessageActionButton>();
        }

        public InAppMessage(string messageID, DateTime messageDate, TargetPlatforms targetPlatform, Version targetVersion,
            ExpirationCriterias expirationCriteria, DisplayCriterias displayCriteria, string messageURL, DateTime dateExpired,
            List<InAppMessageActionButton> actionButtons)
        {
            MessageID = messageID;
            MessageDate = messageDate;
            TargetPlatform = targetPlatform;
            TargetVersion = targetVersion;
            ExpirationCriteria = expirationCriteria;
            DisplayCriteria = displayCriteria;
            MessageURL = messageURL;
            DateExpired = dateExpired;
            // Stores the caller's list itself, so later changes to that list show here, and a null
            // passed in stays null.
            ActionButtons = actionButtons;
        }

        public void MarkRead()
        {
            // Local time, so any stamp later than DateTime.MinValue counts as read.
            DateDisplayed = DateTime.Now;
        }

        public bool IsRead()
        {
            // DateDisplayed defaults to DateTime.MinValue, so a message never marked, or read from
            // XML without that element, is unread.
            return DateDisplayed > DateTime.MinValue;
        }

        public override bool Equals(object obj)
        {
            var other = obj as InAppMessage;
            // Only MessageID is compared, so a read copy and an unread copy of one message are
            // equal; two messages with null IDs are equal too.
            return other != null && string.Equals(MessageID, other.MessageID);
        }

        public override int GetHashCode()
        {
            // Uses MessageID alone, matching Equals; a null ID hashes to 0.
            return MessageID == null ? 0 : MessageID.GetHashCode();
        }
    }

    [Serializable]
    public class InAppMessageActionButton
    {
        public string Text { get; set; }
        public string Target { get; set; }

        public InAppMessageActionButton() { }

        public InAppMessageActionButton(string text, string target)
        {
            Text = text;
            Target = target;
        }
    }

    /// <summary>
    /// How a read in-app message is stored: the message and the action the user took.
    /// </summary>
    [Serializable]
    public class InAppMessageRead
    {
        public InAppMessage Message { get; set; }
        public string Action { get; set; }

        public InAppMessageRead() { }

        public InAppMessageRead(InAppMessage message, string action)
        {
            Message = message;
            Action = action;
        }
    }
}
