namespace Selvario.Views;

public sealed partial class RoleHome : View
{
}
