blank placeholder for a part model
