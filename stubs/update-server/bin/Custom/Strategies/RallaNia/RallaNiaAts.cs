// Placeholder for the RallaNia ATS strategy, served by the update server stand-in.
