// Stands in for the Sage Business Cloud Accounting servers: placeholder until the stand-in server is written.
namespace SageApi;

public static class SageApiServer { }
