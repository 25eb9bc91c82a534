/*
 * Collects the local user accounts that WMI reports into a list of serializable records. get runs
 * one Win32_UserAccount query filtered to LocalAccount=TRUE and copies each returned object's
 * non-null properties into an AccountInfoStruct. If use_wmi is false nothing runs, so
 * AccountInfoList stays null and Result stays false. A failed LocalAccount or AccountType
 * conversion is logged and loses only that field. Any other exception ends the scan and is logged
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace galvozo
{
    /// <summary>
    /// Returns information about certain system accounts.
    /// </summary>
    public class AccountInfo
    {
        /// <summary>
        /// Data-contract record for one account. The string members and LocalAccount set
        /// EmitDefaultValue=false, so a null string or a false flag is left out when serialized.
        /// AccountType (Order 9) is always written, even when it is 0.
        /// </summary>
        [DataContractAttribute]
        public struct AccountInfoStruct
        {
            private string caption;
            private string description;
            private string domain;
            private string name;
            private string sid;
            private string sidtype;
            private string status;
            private bool localAccount;
            private int accountType;

            [DataMemberAttribute(EmitDefaultValue=false, Order=1)]
            public string Caption { get { return caption; } set { caption = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
            public string Description { get { return description; } set { description = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
            public string Domain { get { return domain; } set { domain = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 4)]
            public string Name { get { return name; } set { name = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 5)]
            public string Sid { get { return sid; } set { sid = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 6)]
            public string SidType { get { return sidtype; } set { sidtype = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 7)]
            public string Status { get { return status; } set { status = value; } }
            [DataMemberAttribute(EmitDefaultValue = false, Order = 8)]
            public bool LocalAccount { get { return localAccount; } set { localAccount = value; } }

            [DataMemberAttribute(Order = 9)]
            public int AccountType { get { return accountType; } set { accountType = value; } }
        }
        /// <summary>
        /// Null until get runs with use_wmi true. Each such call replaces it, so records from an
        /// earlier call are dropped.
        /// </summary>
        public List<AccountInfoStruct> AccountInfoList;
        private string error;
        /// <summary>
        /// get only ever sets this to true and never back to false, so a failing call leaves a true
        /// from an earlier success in place.
        /// </summary>
        public bool Result = false;

        /// <summary>
        /// Error message property.
        /// </summary>
        public string Error { get { return error; } set { error = value; } }

        public AccountInfo()
        {
        }

        /// <summary>
        /// Gets account information from the system. Debug messages
        /// are outputted through the reference to the LogWriter instance.
        /// use_wmiparameter switches on/off using WMI.
        /// </summary>
        /// <param name="log">LogWriter instance.</param>
        /// <param name="use_wmi">Switches on/off using WMI.</param>
        public void get(LogWriter log, bool use_wmi)
        {
            if (!use_wmi)
                return;
            try
            {
                // The list is assigned before the query runs, so a failure partway through keeps
                // the records already added.
                AccountInfoList = new List<AccountInfoStruct>();
                ManagementObjectSearcher myAccountInfoSearcher = new ManagementObjectSearcher("select * from Win32_UserAccount where LocalAccount=TRUE");
                foreach (ManagementObject mo in myAccountInfoSearcher.Get())
                {
                    AccountInfoStruct ais = new AccountInfoStruct();
                    if (mo["Caption"] != null)
                        ais.Caption = mo["Caption"].ToString();
                    if (mo["Description"] != null)
                        ais.Description = mo["Description"].ToString();
                    if( mo["Domain"] != null )
                        ais.Domain = mo["Domain"].ToString();
                    if( mo["Name"] != null )
                        ais.Name = mo["Name"].ToString();
                    if( mo["Sid"] != null )
                        ais.Sid = mo["Sid"].ToString();
                    if( mo["SidType"] != null )
                        ais.SidType = mo["SidType"].ToString();
                    if( mo["Status"] != null )
                        ais.Status = mo["Status"].ToString();
                    if (mo["LocalAccount"] != null)
                    {
                        // This conversion has its own try, so a value Convert.ToBoolean can't read
                        // loses only this field and the record is still added.
                        try
                        {
                            ais.LocalAccount = Convert.ToBoolean(mo["LocalAccount"]);
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                    }

                    if (mo["AccountType"] != null)
                    {
                        try
                        {
                            // Convert.ToInt32 throws OverflowException for a value above
                            // 2147483647 and FormatException for non-numeric text. Either is
                            // logged, and AccountType stays 0.
                            ais.AccountType = Convert.ToInt32(mo["AccountType"]);
                        }
                        catch (Exception e)
                        {
                            log.LogWrite(e.Message);
                        }
                    }
                    AccountInfoList.Add(ais);
                }
                Result = true;
            }
            catch (Exception e)
            {
                // Catches failures of the query, the enumeration or a property read. Result keeps
                // its previous value, and no other source is tried.
                log.LogWrite("Account Exception: " + e.Message);
            }
        }
    }
}
