// Placeholder for the editor bundle, which can't be had here. The site's /canvas page names it,
// and the program answers it from its own resources.
