namespace BribeRio.SharedModels;

public enum SqlAuthMode
{
    Windows = 0,
    SqlLogin = 1
}
