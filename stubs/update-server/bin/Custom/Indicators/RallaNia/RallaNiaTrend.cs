// Placeholder for the RallaNia Trend indicator, served by the update server stand-in.
