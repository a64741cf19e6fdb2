/*
 * Pairs a message text with its MessageType; both can be changed after construction.
 */
using System;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    //Messages to user
    class UserMessage
    {
        private MessageType _Type;
        /// <summary>
        /// Starts empty, but the constructor overwrites it with whatever is passed, including null.
        /// </summary>
        private string _Message = string.Empty;
        
        //Constructor
        public UserMessage(string Message, MessageType Type)
        {
            _Message = Message;
            _Type = Type;
        }

        //Public properties
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        public MessageType Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

    } //end of class UserMessage
} //end of namespace
