/*
 * Licensing data and helpers. VatLicense is a license row that answers whether it is valid on a
 * given day, whether a document period is covered, and which trial features and upload stages it
 * permits. VatLicenseCheck and VatRequestResult carry the outcome of a license check and of a
 * company request, each with Arabic and English reasons. VatOwner identifies a requester, either
 * by web slug or by desk keys, with a normalized bound number and optional device details.
 * VatTrial defines the trial feature bit mask and its keys, names and messages.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>صف ترخيص. الصالح = تفعيل + سريان شامل اليوم.</summary>
    public sealed class VatLicense
    {
        public int Id { get; set; }
        public string VatNumber { get; set; }
        public string Company { get; set; }
        public string TenantSlug { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsActive { get; set; }
        public int Source { get; set; }                  // 4 = طلب تسجيل (معلّق حتى التفعيل)
        /// <summary>
        /// Pending means a row from source 4 that has not been activated; activation clears the
        /// flag whatever the source.
        /// </summary>
        public bool IsPendingRequest { get { return Source == 4 && !IsActive; } }
        public string Note { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public string LastSeenFrom { get; set; }
        public string DeskKey { get; set; }
        public int? Trial { get; set; }                 // نسخة تجريبية: قناع الخدمات المسموحة؛ عند الفراغ نسخة كاملة
        public bool IsTrial { get { return Trial.HasValue; } }
        public int? PlanKind { get; set; }              // 1 = لكل إقرار ضريبي (فترة محددة)، وغيره سنوي
        public DateTime? ReturnFrom { get; set; }
        public DateTime? ReturnTo { get; set; }
        /// <summary>
        /// Needs PlanKind 1 and both period bounds; a kind-1 plan missing either bound is treated
        /// as annual by Covers.
        /// </summary>
        public bool IsPerReturn { get { return PlanKind == 1 && ReturnFrom.HasValue && ReturnTo.HasValue; } }

        /// <summary>هل تشمل وثيقة بهذه الفترة التغطية؟ (الإقرار يشمل فترته فقط). السنوي يغطي كل شيء.</summary>
        public bool Covers(DateTime from, DateTime to)
        {
            // Compares date parts only. Example: with a return period from day 1 to day 90, a
            // document from day 10 to day 20 is covered, and one from day 80 to day 95 is not.
            if (!IsPerReturn) return true;
            return from.Date >= ReturnFrom.Value.Date && to.Date <= ReturnTo.Value.Date;
        }

        /// <summary>تغطية الخدمة بحسب قناع النسخة التجريبية. عند الفراغ لا قيود.</summary>
        public bool Allows(int feature)
        {
            // No mask or feature 0 is always allowed. A combined feature needs every bit: Trial 5
            // (Export|Cases) allows 1, 4 and 5 but not 2 or 3.
            if (!Trial.HasValue || feature == 0) return true;
            return (Trial.Value & feature) == feature;
        }

        /// <summary>مراحل الرفع المشمولة.</summary>
        public int? Stages { get; set; }

        /// <summary>هل تشمل الحزمة مرحلة؟</summary>
        public bool HasStage(int stages) { return stages == 0 || (VatStages.Effective(Stages) & stages) != 0; }

        public bool IsExpired(DateTime today)
        {
            // False when there is no expiry date or it is today or later; true only when the
            // expiry date lies before today, so the expiry day itself is still valid.
            return ExpiryDate.HasValue && ExpiryDate.Value.Date >= today.Date ? false : ExpiryDate.HasValue;
        }

        /// <summary>حزمة لم يبدأ سريانها بعد.</summary>
        public bool NotStarted(DateTime today)
        {
            // Applies only when PlanKind is set; a license with a future StartDate and no PlanKind
            // counts as started.
            return PlanKind.HasValue && StartDate.HasValue && StartDate.Value.Date > today.Date;
        }

        public bool IsValid(DateTime today)
        {
            // All three checks use the same day. Example: an active license starting tomorrow with
            // PlanKind 1 is invalid today.
            return IsActive && !IsExpired(today) && !NotStarted(today);
        }

        /// <summary>أقصى عدد للأجهزة في الحزمة.</summary>
        public int? MaxDevices { get; set; }
    }

    /// <summary>نتيجة فحص التشغيل مقابل الترخيص.</summary>
    public sealed class VatLicenseCheck
    {
        public bool Allowed { get; set; }
        public string SettingsTrn { get; set; }              // الرقم المسجّل (تشخيص)

        public string PrimaryTrn { get; set; }            // الرقم الأساسي
        /// <summary>
        /// Ordinal keys, so numbers that differ only in case stay separate.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> ArchiveTrns { get; set; } // أرقام الأرشيف وأعدادها
        public System.Collections.Generic.List<string> LicensedTrns { get; set; } // الأرقام المغطاة بالرخصة
        public System.Collections.Generic.List<string> ExcludedTrns { get; set; } // الأرقام المستبعدة
        public string MismatchTrn { get; set; }           // الرقم غير المطابق
        public VatLicense License { get; set; }              // الرخصة المتاحة لهذا الرقم
        public bool AutoBound { get; set; }               // ربط تلقائي ناجح
        public bool MasterError { get; set; }             // تعذر الوصول إلى الخادم المركزي
        public bool Pending { get; set; }                 // طلب ترخيص قيد النظر
        public bool DeviceRefused { get; set; }           // رُفض الجهاز
        public int Devices { get; set; }
        public bool NewDevice { get; set; }               // سُجّل الجهاز الآن
        public string ReasonAr { get; set; }
        public string ReasonEn { get; set; }

        /// <summary>
        /// Collections start empty so callers can add to them without null checks.
        /// </summary>
        public VatLicenseCheck()
        {
            ArchiveTrns = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            LicensedTrns = new System.Collections.Generic.List<string>();
            ExcludedTrns = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// True picks the Arabic reason, false the English one.
        /// </summary>
        public string Reason(bool ar) { return ar ? ReasonAr : ReasonEn; }
    }

    /// <summary>نتيجة إنشاء طلب إضافة شركة.</summary>
    public sealed class VatRequestResult
    {
        public bool Ok { get; set; }
        public bool Updated { get; set; }                 // تصحيح لطلب معلّق
        public bool Exists { get; set; }                  // شركة مرخّصة مسبقاً
        public bool MasterError { get; set; }             // انقطاع/خلل في الخادم المركزي
        public string Field { get; set; }                 // الخانة المعترض عليها
        public string ReasonAr { get; set; }
        public string ReasonEn { get; set; }

        public string Reason(bool ar) { return ar ? ReasonAr : ReasonEn; }
    }

    /// <summary>مالك الطلب: معرّف المستأجر (ويب) أو مفاتيح المكتب، مع الرقم الضريبي المربوط.</summary>
    public sealed class VatOwner
    {
        public string Slug { get; private set; }
        public System.Collections.Generic.HashSet<string> DeskKeys { get; private set; }
        public string BoundVat { get; private set; }   // الرقم الضريبي المربوط

        /// <summary>
        /// A blank or whitespace slug marks a desk owner; Desk stores an empty slug.
        /// </summary>
        public bool IsDesk { get { return string.IsNullOrWhiteSpace(Slug); } }

        public string Device { get; private set; }
        public string DevicePlatform { get; private set; }   // windows / android / other
        public string DeviceName { get; private set; }        // اسم الجهاز المعروض

        /// <summary>
        /// Mutates and returns the same instance. A device that cleans to null also clears platform
        /// and name, and any platform other than windows or android becomes "other".
        /// </summary>
        public VatOwner WithDevice(string device, string platform, string name)
        {
            Device = Clean(device, 100);
            string p = (platform ?? "").Trim().ToLowerInvariant();
            DevicePlatform = Device == null ? null : (p == "windows" || p == "android" ? p : "other");
            DeviceName = Device == null ? null : Clean(name, 150);
            return this;
        }

        static string Clean(string s, int max)   // حذف محارف التحكم واقتطاع للحد الأقصى
        {
            // Control characters are removed before trimming. Example: "  PC\t1 " becomes "PC1";
            // input that ends up empty returns null.
            string t = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (t.Length == 0) return null;
            return t.Length <= max ? t : t.Substring(0, max);
        }

        public static VatOwner Web(string slug, string boundVat)
        {
            // Web owners get an empty, case-insensitive key set; an empty normalized number is
            // stored as null.
            return new VatOwner { Slug = (slug ?? "").Trim(), DeskKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase), BoundVat = Bound(boundVat) };
        }

        public static VatOwner Desk(System.Collections.Generic.IEnumerable<string> keys, string boundVat)
        {
            var ks = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank keys are skipped, the rest are trimmed and cut to 100 characters, and keys
            // differing only in case collapse into one.
            foreach (string k in keys ?? System.Linq.Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(k)) ks.Add(k.Trim().Length <= 100 ? k.Trim() : k.Trim().Substring(0, 100));
            return new VatOwner { Slug = "", DeskKeys = ks, BoundVat = Bound(boundVat) };
        }

        /// <summary>
        /// Normalizes through VatTrn and maps an empty result to null, so BoundVat is either null
        /// or non-empty.
        /// </summary>
        static string Bound(string v) { string n = VatTrn.Normalize(v ?? ""); return n.Length == 0 ? null : n; }
    }

    /// <summary>نسخة تجريبية: قناع بتّات للخدمات المسموحة؛ جميعها = نسخة كاملة.</summary>
    public static class VatTrial
    {
        /// <summary>
        /// Each flag is a distinct power of two so flags combine with |; All is 63, the sum of all
        /// six.
        /// </summary>
        public const int Export = 1;
        public const int Save = 2;
        public const int Cases = 4;
        public const int Fix = 8;
        public const int Hold = 16;
        public const int Upload = 32;
        public const int All = 63;

        /// <summary>
        /// Fixed sequence that Keys follows, so lists come out in the same order for any mask.
        /// </summary>
        public static readonly int[] Order = { Export, Save, Cases, Fix, Hold, Upload };

        /// <summary>
        /// Only single flags have keys; combined or unknown values give an empty string.
        /// </summary>
        public static string Key(int f)
        {
            switch (f)
            {
                case Export: return "export";
                case Save: return "save";
                case Cases: return "cases";
                case Fix: return "fix";
                case Hold: return "hold";
                case Upload: return "upload";
                default: return "";
            }
        }

        public static string Name(int f, bool ar)
        {
            switch (f)
            {
                case Export: return ar ? "التصدير" : "Export";
                case Save: return ar ? "حفظ أعمال التدقيق" : "Saving the audit work";
                case Cases: return ar ? "ملفات الهيئة" : "ZATCA files";
                case Fix: return ar ? "تصحيح البيانات" : "Correcting the data";
                case Hold: return ar ? "الحجز قبل الرفع" : "Holding before upload";
                case Upload: return ar ? "رفع الفواتير للهيئة" : "Uploading invoices to ZATCA";
                default: return "";
            }
        }

        /// <summary>مفاتيح الخدمات المسموحة بالترتيب الثابت، فارغة عند الفراغ.</summary>
        public static System.Collections.Generic.List<string> Keys(int? trial)
        {
            // A null trial gives an empty list, although Allows treats null as unrestricted.
            // Example: Keys(33) gives export, upload.
            var r = new System.Collections.Generic.List<string>();
            foreach (int f in Order)
                if (trial.HasValue && (trial.Value & f) == f) r.Add(Key(f));
            return r;
        }

        /// <summary>عنوان الشريط العلوي عند التجريبية.</summary>
        public static string Banner(bool ar)
        {
            return ar
                ? "نسخة تجريبية: تحتاج إلى اشتراك كامل لتفعيل كامل الخدمات."
                : "Trial version: a full subscription is needed to enable all the services.";
        }

        /// <summary>نص الرفض عند محاولة الخدمة المحجوزة.</summary>
        public static string Refusal(int f, bool ar)
        {
            // Built from Name, so a combined or unknown value leaves the feature name empty in the
            // message.
            return ar
                ? "«" + Name(f, true) + "» غير متاح في النسخة التجريبية. تحتاج إلى اشتراك كامل لتفعيل كامل الخدمات."
                : Name(f, false) + " is not available in the trial version. A full subscription is needed to enable all the services.";
        }
    }
}
