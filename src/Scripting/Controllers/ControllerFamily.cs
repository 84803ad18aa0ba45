/*
 * Controller families, named by short codes.
 */
namespace Scripting.Controllers;

internal enum ControllerFamily
{
    KC,
    KCS,
    KD
}
