// A namespace that files of this assembly import but that holds no types.
namespace DuplicateDetection.Data.Operations
{
}
