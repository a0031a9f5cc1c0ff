document.title += " (offline)";
