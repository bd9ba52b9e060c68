/*
 * Event arguments that carry a single TDBResp to event handlers.
 */
using System;

namespace Melnelin.Local.Client
{
    public class PaymentRespEventArgs : EventArgs
    {
        public TDBResp TdbResp { get; set; }
    }
}
