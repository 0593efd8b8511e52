namespace Peltedex.Client.Net
{
}
