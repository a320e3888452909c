/*
 * Chooses between the test and production gateway subclasses in Gate.Create.
 */
namespace BrineNor.eDek.Utils
{
    enum GateType
    {
        Test,
        Production
    }
}
