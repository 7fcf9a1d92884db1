namespace Elralix.Admin { class _A {} }
namespace Elralix.Clock { class _C {} }
namespace Elralix.Mercenaries { class _M {} }

