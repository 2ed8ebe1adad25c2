/*
 * Holds one .odata document and its environment file as constants for the OData library tests. The
 * document covers variables, named requests, asserts, a condition, a multi-line target, a JSON
 * body with a comment, and a section of deliberate mistakes.
 */
namespace BraneNia.Tests;

/// <summary>A document in the .odata format, with an odata-client.env.json beside it, for the OData library tests.</summary>
internal static class ODataSample
{
    /// <summary>
    /// The environment file has one environment, Dev, whose top and city values fill the {{top}}
    /// and {{city}} placeholders in the document.
    /// </summary>
    public const string Environment = """{"Dev":{"top":"5","city":"Seattle"}}""";

    /// <summary>
    /// The target is joined from several parts into one long single-line URL with $select, $expand
    /// holding nested options, a long $filter and a $top placeholder.
    /// </summary>
    public const string LongTarget = "/api/data/v9.2/accounts?$select=name,accountnumber,telephone1,emailaddress1,address1_city"
        + "&$expand=primarycontactid($select=fullname,emailaddress1;$filter=statecode eq 0)"
        + "&$filter=statecode eq 0 and revenue gt 1000000 and name ne null and address1_city eq 'Seattle' and (telephone1 ne null or fax ne null)"
        + "&$top={{top}}";

    /// <summary>
    /// The later requests read values from the response of the request named accounts. The last two
    /// sections hold a duplicate name, misspelled references such as {{tpo}} and {{acounts...}}, a
    /// name that starts with a digit and the method FETCH.
    /// </summary>
    public const string Text = """
        @filterCity = address1_city eq '{{city}}'
        @note = created {{$guid}}

        ### List accounts
        # @name accounts
        # @assert status == 200
        # @assert body.$.value[0].name != null
        GET 
        """ + LongTarget + """

        Accept: application/json

        ### Contacts of the first account (multi-line target)
        # @name contacts
        # @if {{accounts.response.body.$.value[0].accountid}} != null
        GET /contacts
            ?$select=fullname,emailaddress1
            &$filter=_parentcustomerid_value eq {{accounts.response.body.$.value[0].accountid}}
                and statecode eq 0
            &$orderby=fullname asc

        ### Create (JSON body with references)
        POST /accounts
        Content-Type: application/json

        {
          // comment allowed in a JSON body
          "name": "Copy of {{accounts.response.body.$.value[0].name}}",
          "description": "{{note}}",
          "telephone1": {{accounts.response.body.$.value[0].telephone1}}
        }

        ### Deliberate errors
        # @name accounts
        GET /acounts?$filter={{tpo}} eq 1 and {{acounts.response.body.$.x}} and {{contacts.response.body.value}}

        ### Not a request
        # @name 1st
        FETCH /accounts
        """;

    /// <summary>The sample without its second `# @name accounts`.</summary>
    public static readonly string Unique = Text.Replace("# @name accounts\nGET /acounts", "GET /acounts");
}
