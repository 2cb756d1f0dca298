namespace EVRAVIA.Umbraco.WorkflowTypes.Services
{
    public interface IMsgQueueAuthProvider
    {
        // Calculates a shared access signature token
        (string scheme, string token) CalculateSasToken(string token, string resourceUri, string policy);
    }
}
