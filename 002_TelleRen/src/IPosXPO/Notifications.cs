/*
 * A store notification record, stored through XPO. Each row belongs to one store and holds type,
 * subject, body and sender text, a short state string, and creation, dismissal and expiry
 * timestamps. Dismissal is kept in three separate fields: a time, a cash register number and a
 * user. Each of them is nullable or a reference and stays empty until a caller sets it. Every
 * setter goes through SetPropertyValue, so the session tracks the change and writes it on commit.
 */
using DevExpress.Xpo;
using System;

namespace IPosXPO
{
    public class Notifications : XPLiteObject
    {
        private Guid fNotificationId;
        private Stores fStoreId;
        private string fType;
        private string fSubject;
        private string fBody;
        private string fSender;
        private string fState;
        private System.DateTime fCreateTimeUtc;
        private DateTime? fDismissTimeUtc;
        private int? fDismissCashRegister;
        private SecuritySystemUser fDismissUserId;
        private DateTime? fExpiresAtUtc;
        private string fExternalKey;

        /// <summary>
        /// XPO objects live inside a session; the session passed here is the one that loads, tracks
        /// and saves this row.
        /// </summary>
        public Notifications(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        /// <summary>
        /// With Key(true), XPO creates the Guid itself when a new object is saved, so callers
        /// normally leave this unset.
        /// </summary>
        [Key(true)]
        public Guid NotificationId
        {
            get { return fNotificationId; }
            set { SetPropertyValue<Guid>("NotificationId", ref fNotificationId, value); }
        }

        /// <summary>
        /// The association name must match the one on the collection side in Stores, or XPO cannot
        /// pair the two ends.
        /// </summary>
        [Association("NotificationsReferencesStores")]
        public Stores StoreId
        {
            get { return fStoreId; }
            set { SetPropertyValue<Stores>("StoreId", ref fStoreId, value); }
        }

        [Size(100)]
        public string Type
        {
            get { return fType; }
            set { SetPropertyValue<string>("Type", ref fType, value); }
        }

        [Size(500)]
        public string Subject
        {
            get { return fSubject; }
            set { SetPropertyValue<string>("Subject", ref fSubject, value); }
        }

        [Size(5000)]
        public string Body
        {
            get { return fBody; }
            set { SetPropertyValue<string>("Body", ref fBody, value); }
        }

        [Size(500)]
        public string Sender
        {
            get { return fSender; }
            set { SetPropertyValue<string>("Sender", ref fSender, value); }
        }

        /// <summary>
        /// Size(20) limits the column to 20 characters, so longer state values do not fit.
        /// </summary>
        [Size(20)]
        public string State
        {
            get { return fState; }
            set { SetPropertyValue<string>("State", ref fState, value); }
        }

        /// <summary>
        /// This is not nullable, so a new notification that never has it set keeps
        /// DateTime.MinValue rather than null.
        /// </summary>
        public System.DateTime CreateTimeUtc
        {
            get { return fCreateTimeUtc; }
            set { SetPropertyValue<System.DateTime>("CreateTimeUtc", ref fCreateTimeUtc, value); }
        }

        /// <summary>
        /// It is nullable, unlike CreateTimeUtc, so the column can stay empty. Nothing in this
        /// class keeps it in step with DismissCashRegister, DismissUserId or State.
        /// </summary>
        public DateTime? DismissTimeUtc
        {
            get { return fDismissTimeUtc; }
            set { SetPropertyValue<DateTime?>("DismissTimeUtc", ref fDismissTimeUtc, value); }
        }

        public int? DismissCashRegister
        {
            get { return fDismissCashRegister; }
            set { SetPropertyValue<int?>("DismissCashRegister", ref fDismissCashRegister, value); }
        }

        [Association("NotificationsReferencesSecuritySystemUser")]
        public SecuritySystemUser DismissUserId
        {
            get { return fDismissUserId; }
            set { SetPropertyValue<SecuritySystemUser>("DismissUserId", ref fDismissUserId, value); }
        }

        /// <summary>
        /// The expiry time is only stored; this class does not enforce it.
        /// </summary>
        public DateTime? ExpiresAtUtc
        {
            get { return fExpiresAtUtc; }
            set { SetPropertyValue<DateTime?>("ExpiresAtUtc", ref fExpiresAtUtc, value); }
        }

        [Size(500)]
        public string ExternalKey
        {
            get { return fExternalKey; }
            set { SetPropertyValue<string>("ExternalKey", ref fExternalKey, value); }
        }
    }
}
