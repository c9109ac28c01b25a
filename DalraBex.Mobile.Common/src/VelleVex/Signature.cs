/*
 * Holds a signature linked to an order, marked as collection or delivery, with a file name and
 * optional raw bytes.
 */
using System;

namespace VelleVex
{
    public class Signature
    {
        public enum SignatureType
        {
            Collection = 0,
            Delivery = 1

        }

        public Signature(Guid orderID, SignatureType type, string fileName)
        {
			OrderID = orderID;
            Type = type;
            FileName = fileName;
        }
        public Guid OrderID { get; set; }

        public SignatureType Type { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
