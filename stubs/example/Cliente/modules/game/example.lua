-- The example channel's one module.
print("Zensarel example module")
