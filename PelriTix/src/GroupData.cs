/*
 * Pairs a group number with the address found for it; ToString gives the combo box text, such as
 * "Group 3 - host".
 */
using System;

namespace PelriTix
{
    public class GroupData
    {
        public int GroupNo { get; set; }
        public string IPAddress { get; set; }

        public override string ToString()
        {
            return String.Format("Group {0} - {1}", GroupNo, IPAddress);
        }
    }
}
