/*
 * Shows WinForms message boxes for callers that describe them with the Core MessageType and
 * MessageButtons enums. Two private switches turn those values into MessageBoxIcon and
 * MessageBoxButtons, and MessageBoxEx displays the box. The bound methods use the form stored by
 * BindToGUI as owner, so BindToGUI has to run before them. ShowUnboundMessage passes no owner and
 * can be used before any form exists.
 */
using System;
using Core;
using APICommon.Common;
using System.Windows.Forms;


namespace LantaRel
{
    public static class GUIHelper
    {

        #region Bound messages e.g. to show on top of a GUI object

        public static void BindToGUI(MainGUI gui)
        {
            // Kept in a static field, so this one form is the owner of every later bound message
            // in the process; calling again replaces it.
            _mainGUI = gui;
        }

        private static MainGUI _mainGUI;

        public static MessageResult ShowMessageAndGetResponse(string title, string message, MessageType type, MessageButtons buttons)
        {

            MessageBoxIcon boxType = SetMessageBoxType(type);

            MessageBoxButtons boxButton = SetMessageBoxButtons(buttons);

            DialogResult result = MessageBoxEx.Show(_mainGUI, message, title, boxButton, boxType);

            switch (result)
            {
                case System.Windows.Forms.DialogResult.Yes:
                    return MessageResult.Yes;
                case System.Windows.Forms.DialogResult.No:
                    return MessageResult.No;
                case System.Windows.Forms.DialogResult.OK:
                    return MessageResult.OK;
                case System.Windows.Forms.DialogResult.Cancel:
                    return MessageResult.Cancel;
                // Only Yes, No, OK and Cancel are mapped, and any other DialogResult throws
                // NotImplementedException; none of the four button sets from SetMessageBoxButtons
                // has Abort, Retry or Ignore buttons.
                default:
                    throw new NotImplementedException();
            }
        }

        public static void ShowMessage(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon boxType = SetMessageBoxType(type);

            MessageBoxButtons boxButton = SetMessageBoxButtons(buttons);

            // Same display as ShowMessageAndGetResponse, but the DialogResult is discarded, so no
            // result mapping can throw here.
            MessageBoxEx.Show(_mainGUI, message, title, boxButton, boxType);
        }

        #endregion

        #region Unbound messages e.g. to show and then return focus back to the main GUI

        public static void ShowUnboundMessage(string title, string message, MessageType type, MessageButtons buttons)
        {
            MessageBoxIcon boxType = SetMessageBoxType(type);

            MessageBoxButtons boxButton = SetMessageBoxButtons(buttons);

            // The overload without an owner window, which is why Program uses this method both for
            // the second-instance warning and for its crash report.
            MessageBoxEx.Show(message, title, boxButton, boxType);
        }

        #endregion
        
        private static MessageBoxIcon SetMessageBoxType(MessageType type)
        {
            switch (type)
            {
                case MessageType.Error:
                    return MessageBoxIcon.Error;
                case MessageType.Information:
                    return MessageBoxIcon.Information;
                case MessageType.Question:
                    return MessageBoxIcon.Question;
                case MessageType.Warning:
                    return MessageBoxIcon.Warning;
                // A MessageType value outside these four, for example one cast from an int, throws
                // instead of showing a box.
                default:
                   throw new NotImplementedException();
            }
        }

        private static MessageBoxButtons SetMessageBoxButtons(MessageButtons buttons)
        {
            switch (buttons)
            {
                case MessageButtons.YesNo:
                    return MessageBoxButtons.YesNo;
                case MessageButtons.YesNoCancel:
                    return MessageBoxButtons.YesNoCancel;
                case MessageButtons.OK:
                    return MessageBoxButtons.OK;
                case MessageButtons.OKCancel:
                    return MessageBoxButtons.OKCancel;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Selects the first item whose Value equals valueToSelect: with item values a, b, b and
        /// "b", the first b is selected and the loop stops. If nothing matches, the current
        /// selection stays as it was. The foreach casts each item it visits to DropDownOption, so
        /// an item of another type throws InvalidCastException.
        /// </summary>
        public static void SelectAppropriateComboBoxOption(ComboBox comboBox, string valueToSelect)
        {
            foreach (DropDownOption item in comboBox.Items)
            {
                if (item.Value.Equals(valueToSelect))
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }
    }
}
