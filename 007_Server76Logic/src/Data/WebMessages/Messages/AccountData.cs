/*
 * Plain data holders that describe one account record. AccountData nests a Status, an
 * Authentications holder and lists of DocumentAcceptances and Fingerprints. The properties carry
 * no logic and no validation. Property names are lowercase with underscores, so a serializer that
 * keeps member names unchanged reads and writes keys in exactly that form. An unset field keeps
 * its language default: null for strings, lists and nested objects, false for bools, 0 for ints
 * and Guid.Empty for the id. The one exception is Fingerprints.signature, which has an
 * initializer.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Data.WebMessages.Routing;

namespace Server76.Logic.Data.WebMessages.Messages;

public class AccountData
{
    public string account_state { get; set; }
    public bool admin { get; set; }
    public bool admin_read_only { get; set; }
    /// <summary>
    /// Only the amazon and google slots exist here, and either may be null when that sign-in is not
    /// linked.
    /// </summary>
    public Authentications authentications { get; set; }
    public string avatar { get; set; }
    public bool coppa_compliant { get; set; }
    /// <summary>
    /// The timestamps here and in created and updated are plain strings, so nothing parses or
    /// checks their format at this level.
    /// </summary>
    public string coppa_updated { get; set; }
    public string country { get; set; }
    public string created { get; set; }
    public bool disabled { get; set; }
    public string disabled_code { get; set; }
    public string disabled_expiration { get; set; }
    public List<DocumentAcceptances> document_acceptances { get; set; }
    public string email_address { get; set; }
    public List<Fingerprints> fingerprints { get; set; }
    public string first_name { get; set; }
    public bool generated_username { get; set; }
    /// <summary>
    /// A Guid is a value type, so a record deserialized without an id holds Guid.Empty rather than
    /// null.
    /// </summary>
    public Guid id { get; set; }
    public string language { get; set; }
    public string last_name { get; set; }
    public bool limited { get; set; }
    public string location { get; set; }
    public string login_username { get; set; }
    public string merge_target { get; set; }
    public bool merged { get; set; }
    public bool mfa_enabled { get; set; }
    public string motto { get; set; }
    public bool news_offers_opt_in { get; set; }
    /// <summary>
    /// Each entry is a whole string array rather than a single string, so one entry can hold
    /// several values.
    /// </summary>
    public List<string[]> opt_outs { get; set; }
    public bool opt_disabled { get; set; }
    public List<string> roles { get; set; }
    /// <summary>
    /// This is an int while secret_2_question is a string, so the two are serialized differently
    /// (number versus quoted text).
    /// </summary>
    public int secret_1_question { get; set; }
    public string secret_2_question { get; set; }
    public string sms_enabled_number { get; set; }
    public Status status { get; set; }
    public bool third_party_marketing_opt_in { get; set; }
    public string updated { get; set; }
    public string username { get; set; }
    public bool verified { get; set; }
}

public class Status
{
    public string account_type { get; set; }
    public bool missing_legal_documents { get; set; }
    public bool needs_device_verification { get; set; }
    public bool outside_grace_period { get; set; }
    public bool verified { get; set; }
}

public class Authentications
{
    public AuthTypeAmazon amazon { get; set; }
    public AuthTypeGoogle google { get; set; }
}

public class AuthTypeAmazon
{
    public string service_account_id { get; set; }
    public string service_email { get; set; }
    public string service_identify_url { get; set; }
    public string service_secondary_id { get; set; }
    public string service_username { get; set; }
}

public class AuthTypeGoogle
{
    public string service_account_id { get; set; }
    public string service_email { get; set; }
    public string service_identify_url { get; set; }
    public string service_secondary_id { get; set; }
    public string service_username { get; set; }
}

public class AuthTypeTwitch
{
    public string service_account_id { get; set; }
    public string service_email { get; set; }
    public string service_identify_url { get; set; }
    public string service_secondary_id { get; set; }
    public string service_username { get; set; }
}

public class AuthTypePS4
{
    public string service_account_id { get; set; }
    public string service_email { get; set; }
    public string service_identify_url { get; set; }
    public string service_secondary_id { get; set; }
    public string service_username { get; set; }
}

public class AuthTypeSteam
{
    public string service_account_id { get; set; }
    public string service_email { get; set; }
    public string service_identify_url { get; set; }
    public string service_secondary_id { get; set; }
    public string service_username { get; set; }
}

public class AuthBase
{
    public string service_account_id { get; set; }
    public string service_email { get; set; }
    public string service_identify_url { get; set; }
    public string service_secondary_id { get; set; }
    public string service_username { get; set; }
}

public class OptOuts
{

}

public class DocumentAcceptances
{
    public string document_name { get; set; }
    /// <summary>
    /// This defaults to 0 when the source omits it, which cannot be told apart from an explicit
    /// version 0.
    /// </summary>
    public int document_version_id { get; set; }
    public string updated { get; set; }
}

public class Fingerprints
{
    public string location { get; set; }
    /// <summary>
    /// A new Fingerprints starts with this fixed signature instead of null, so it is kept unless a
    /// caller or the deserializer overwrites it; location still starts as null.
    /// </summary>
    public string signature { get; set; } = "myfallout";
}
