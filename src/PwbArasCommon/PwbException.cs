/*
 * An application exception that can carry the server error item behind a failure. Callers check
 * ErrorItem for null to choose between the item's error string and the plain message.
 */
using System;
using Aras.IOM;

namespace PwbArasCommon
{
    public class PwbException : ApplicationException
    {
        private Item _ErrorItem;

        public PwbException(string message) : base(message)
        {
        }

        public PwbException(string message, Item ErrorItem) : base(message)
        {
            _ErrorItem = ErrorItem;
        }

        /// <summary>
        /// The message is the item's error string, so this form needs a non-null item.
        /// </summary>
        public PwbException(Item ErrorItem) : base(ErrorItem.getErrorString())
        {
            _ErrorItem = ErrorItem;
        }

        public Item ErrorItem
        {
            get { return _ErrorItem; }
        }
    }
}
