// Stand-in account service (in memory).
static class Accounts {
  public static void Map(WebApplication app) { }
}
