namespace CYVITIX.Integration.Adapters.Salesforce;

/// <summary>
/// Salesforce's adapter. No operation is written yet, so the base class answers: NotSupported,
/// and a credential check for TestConnectionAsync.
/// </summary>
public sealed class SalesforceAdapter : IntegrationAdapterBase
{
    public override string Code => "salesforce";
}
